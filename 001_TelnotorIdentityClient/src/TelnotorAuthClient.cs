/*
 * Signs a desktop user in through a browser with an OIDC client, keeps the resulting tokens in a
 * pluggable store and hands out access tokens from it. The underlying OidcClient is built on first
 * use from the options and the redirect URI. GetAccessTokenAsync returns the stored token while it
 * has more than 30 seconds left; otherwise it refreshes under a per-instance semaphore and
 * re-reads the store after the wait so that one caller does the refresh. Rejections that mean the
 * session is gone clear the store, while exceptions and other errors keep the cached access token.
 * Logout and claim reading work from the same stored bundle.
 */
using System.Text.Json;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;
using Microsoft.Extensions.Logging;

namespace Telnotor.Identity.Client;

/// <summary>
/// OIDC auth-code + PKCE client for Telnotor.WPF desktop apps.
/// - LoginAsync opens system browser, receives tokens
/// - GetAccessTokenAsync silently renews using the refresh token
/// - LogoutAsync hits end_session_endpoint and clears the token store
/// </summary>
public sealed class TelnotorAuthClient
{
    private readonly RnIdentityOptions _options;
    private readonly ITokenStore _tokenStore;
    private readonly IBrowser _browser;
    private readonly ILogger<TelnotorAuthClient> _log;
    private readonly string _redirectUri;

    /// <summary>
    /// Stays null until Client is first read, so the options are read at that moment rather than in
    /// the constructor.
    /// </summary>
    private OidcClient? _oidc;
    /// <summary>
    /// One slot, so at most one refresh per instance runs at a time; later callers wait and then
    /// find the refreshed bundle.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public TelnotorAuthClient(
        RnIdentityOptions options,
        ITokenStore tokenStore,
        IBrowser browser,
        ILogger<TelnotorAuthClient> log,
        string redirectUri)
    {
        _options = options;
        _tokenStore = tokenStore;
        _browser = browser;
        _log = log;
        _redirectUri = redirectUri;
    }

    /// <summary>
    /// The login redirect URI also serves as the post-logout redirect.
    /// </summary>
    private OidcClient Client => _oidc ??= new OidcClient(new OidcClientOptions
    {
        Authority = _options.Authority,
        ClientId = _options.ClientId,
        Scope = _options.Scopes,
        RedirectUri = _redirectUri,
        PostLogoutRedirectUri = _redirectUri,
        Browser = _browser,
    });

    /// <summary>Opens the browser, completes the login flow, persists tokens.</summary>
    public async Task<LoginResult> LoginAsync(CancellationToken ct = default)
    {
        var result = await Client.LoginAsync(new LoginRequest(), ct);

        // A failed login returns the error result and leaves whatever tokens are already stored
        // untouched.
        if (result.IsError)
        {
            _log.LogWarning("Interactive login failed: {Error}", result.Error);
            return result;
        }

        await _tokenStore.SaveAsync(new TokenBundle(
            result.AccessToken,
            result.IdentityToken,
            result.RefreshToken,
            result.AccessTokenExpiration), ct);

        _log.LogInformation("Login successful for {User}", result.User?.Identity?.Name ?? "unknown");
        return result;
    }

    /// <summary>
    /// Returns a valid access token, silently refreshing if the stored one is expired.
    /// Serializes concurrent refresh attempts within this process.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        var bundle = await _tokenStore.LoadAsync(ct);
        if (bundle is null)
            return null;

        // Example: expiry at 12:00:20 and now 12:00:00 leaves 20 seconds, which is not more than
        // 30, so the bundle counts as stale and a refresh is attempted.
        if (IsFresh(bundle))
            return bundle.AccessToken;

        if (string.IsNullOrEmpty(bundle.RefreshToken))
            return null; // expired, nothing to refresh with

        // The checks are repeated after the wait because the bundle may have been replaced or
        // cleared while this caller was queued.
        await _refreshGate.WaitAsync(ct);
        try
        {
            // Re-read under lock — another caller may have already refreshed.
            bundle = await _tokenStore.LoadAsync(ct);
            if (bundle is null) return null;
            if (IsFresh(bundle)) return bundle.AccessToken;
            if (string.IsNullOrEmpty(bundle.RefreshToken)) return null;

            RefreshTokenResult refresh;
            try
            {
                refresh = await Client.RefreshTokenAsync(bundle.RefreshToken!, cancellationToken: ct);
            }
            catch (Exception ex)
            {
                // The token returned here may already be expired; callers get it for offline use
                // rather than null.
                _log.LogWarning(ex, "[TelnotorAuthClient] RefreshTokenAsync failed (low internet / offline). Retaining cached access token for offline access.");
                return !string.IsNullOrEmpty(bundle.AccessToken) ? bundle.AccessToken : null;
            }

            if (refresh.IsError)
            {
                if (IsSessionDead(refresh.Error))
                {
                    _log.LogWarning("Refresh rejected by identity server: {Error} {Description} — clearing session",
                        refresh.Error, refresh.ErrorDescription);
                    // Refresh token got revoked/expired — caller must re-login.
                    var current = await _tokenStore.LoadAsync(ct);
                    // Clears only when the store is empty or still holds the refresh token that
                    // was just rejected, so a newer bundle saved in the meantime survives.
                    if (current is null || current.RefreshToken == bundle.RefreshToken)
                        await _tokenStore.ClearAsync(ct);
                    return null;
                }

                // Any error code not listed in IsSessionDead lands here and keeps the session.
                _log.LogWarning("Refresh failed transiently: {Error} {Description}. Retaining cached tokens.",
                    refresh.Error, refresh.ErrorDescription);
                return !string.IsNullOrEmpty(bundle.AccessToken) ? bundle.AccessToken : null;
            }

            // Replaces the bundle, including a rotated refresh token; tokens not returned are kept.
            await _tokenStore.SaveAsync(new TokenBundle(
                refresh.AccessToken,
                refresh.IdentityToken ?? bundle.IdToken,
                refresh.RefreshToken ?? bundle.RefreshToken,
                refresh.AccessTokenExpiration), ct);

            return refresh.AccessToken;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private static bool IsFresh(TokenBundle bundle) =>
        bundle.AccessTokenExpiresUtc > DateTimeOffset.UtcNow.AddSeconds(30);

    /// <summary>
    /// OAuth error codes meaning the refresh token or client can no longer be used, so retrying
    /// will not help.
    /// </summary>
    private static bool IsSessionDead(string error) =>
        error == "invalid_grant"
        || error == "invalid_client"
        || error == "unauthorized_client"
        || error == "invalid_scope"
        || error == "access_denied";

    /// <summary>Signs out: calls end-session endpoint and clears local tokens.</summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // With nothing stored, no end-session call is made, but the store is still cleared.
        var bundle = await _tokenStore.LoadAsync(ct);
        if (bundle is not null)
        {
            try
            {
                await Client.LogoutAsync(new LogoutRequest
                {
                    IdTokenHint = bundle.IdToken,
                }, ct);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "End-session call failed; clearing local tokens anyway.");
            }
        }

        // Runs even after the end-session call throws, so local tokens are removed regardless of
        // the server's answer.
        await _tokenStore.ClearAsync(ct);
    }

    /// <summary>True when we have a usable access token (fresh or refreshable).</summary>
    public async Task<bool> IsAuthenticatedAsync(CancellationToken ct = default) =>
        await GetAccessTokenAsync(ct) is not null;

    /// <summary>
    /// Returns string claims from the cached ID token
    /// without triggering a network call. Null if no token is cached.
    /// </summary>
    public async Task<IDictionary<string, string>?> GetCachedIdTokenClaimsAsync(CancellationToken ct = default)
    {
        var bundle = await _tokenStore.LoadAsync(ct);
        // A missing bundle makes bundle?.IdToken null, which returns null here.
        if (string.IsNullOrEmpty(bundle?.IdToken)) return null;

        try
        {
            // The token is expected as dot-separated segments; the second is the base64url-encoded
            // JSON payload.
            var parts = bundle.IdToken.Split('.');
            if (parts.Length < 2) return null;
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores base64 padding: a 22-character payload gets "==", 23 gets "=", and a
            // multiple of 4 gets none; a remainder of 1 cannot be valid, so FromBase64String
            // throws and the catch returns null.
            switch (payload.Length % 4)
            {
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }
            var bytes = Convert.FromBase64String(payload);
            using var doc = JsonDocument.Parse(bytes);
            var dict = new Dictionary<string, string>();
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // Only string-valued claims are kept; numeric claims such as exp and array claims
                // are skipped.
                if (p.Value.ValueKind == JsonValueKind.String)
                    dict[p.Name] = p.Value.GetString()!;
            }
            return dict;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to decode cached ID token claims");
            return null;
        }
    }
}
