namespace Telnotor.Identity.Client;

/// <summary>
/// Pluggable persistence for tokens.
/// </summary>
public interface ITokenStore
{
    /// <summary>
    /// Returns null when nothing is stored; callers treat that as signed out.
    /// </summary>
    Task<TokenBundle?> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(TokenBundle tokens, CancellationToken ct = default);
    Task ClearAsync(CancellationToken ct = default);
}
