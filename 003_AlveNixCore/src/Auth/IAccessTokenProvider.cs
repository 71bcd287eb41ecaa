namespace AlveNix.Core.Auth;

/// <summary>
/// Hands out the signed-in user's Telnotor access token for calls to the Telnotor servers.
/// Implemented by each app over its sign-in client, which renews the token when it is stale.
/// </summary>
public interface IAccessTokenProvider
{
    /// <summary>The current access token, or null when nobody is signed in or it can't be renewed.</summary>
    Task<string?> GetAccessTokenAsync(CancellationToken ct = default);
}
