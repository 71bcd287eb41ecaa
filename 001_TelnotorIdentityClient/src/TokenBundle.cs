namespace Telnotor.Identity.Client;

/// <summary>
/// Snapshot of the tokens we got back from the identity provider.
/// </summary>
public sealed record TokenBundle(
    string AccessToken,
    string IdToken,
    string? RefreshToken,
    DateTimeOffset AccessTokenExpiresUtc);
