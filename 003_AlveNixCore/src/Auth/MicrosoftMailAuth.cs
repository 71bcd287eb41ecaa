using System.Collections.Concurrent;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using AlveNix.Core.enums;
using AlveNix.Core.Helper;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;

namespace AlveNix.Core.Auth;

/// <summary>
/// "Sign in with Microsoft": OAuth 2.0 authorization‑code + PKCE, performed through
/// IdentityModel.OidcClient so the standard protocol details are not maintained by hand.
///
/// One sign‑in covers both mail services: the returned tokens carry the scopes for IMAP and
/// SMTP together.
///
/// There is no built‑in client ID; the host supplies one:
///
///   Authority: https://login.microsoftonline.com/common/v2.0  (accounts in any organisation)
///   Redirect:  the browser lands on a loopback HTTP listener owned by OidcClient.
///
/// SECURITY — the redirect goes to a local listener, and OidcClient checks the round trip: the
/// value Microsoft sent back must equal the state for this sign‑in. Losing that check would let
/// any webpage reaching the loopback port complete a sign‑in on our behalf, and we would hand
/// the resulting tokens to the first caller waiting.
/// </summary>
public sealed class MicrosoftMailAuth : IMailOAuthTokenSource
{
    /// <summary>Fires when Microsoft has rotated the refresh token — the caller must persist
    /// the replacement or the account dies at the next renewal.</summary>
    public event Action<EmailAccount>? RefreshTokenChanged;

    // ---- protocol constants ---- real protocol values, fixed by Microsoft's identity platform -------

    public const string Authority = "https://login.microsoftonline.com/common/v2.0";

    /// <summary>Offline access plus the IMAP and SMTP permissions — one sign‑in covers both.</summary>
    public const string Scopes =
        "offline_access " +
        "https://outlook.office.com/IMAP.AccessAsUser.All " +
        "https://outlook.office.com/SMTP.Send";

    /// <summary>
    /// Microsoft's mail endpoints, given to a signed-in account unless the host names others;
    /// IMAP on 993 uses implicit TLS, SMTP on 587 upgrades with STARTTLS.
    /// </summary>
    public const string DefaultImapHost = "outlook.office365.com";
    public const int DefaultImapPort = 993;
    public const string DefaultSmtpHost = "smtp.office365.com";
    public const int DefaultSmtpPort = 587;

    /// <summary>The mail servers a signed-in account is given: the defaults above unless the host names others.</summary>
    public string ImapHost { get; }
    public int ImapPort { get; }
    public string SmtpHost { get; }
    public int SmtpPort { get; }

    // ---- internal state ---- the authentication machinery injected by the host at startup ------------

    private readonly IBrowser? _browser;
    /// <summary>
    /// All three may be null; IsConfigured reports false until the host supplies each of them.
    /// </summary>
    private readonly string? _redirectUri;
    private readonly string? _clientId;
    /// <summary>The sign-in authority: <see cref="Authority"/> unless the host names another.</summary>
    private readonly string _authority;
    private readonly ILoggerService _logger;
    /// <summary>
    /// Built lazily on first use, so constructing this class never touches the network or the
    /// browser.
    /// </summary>
    private OidcClient? _oidc;

    public MicrosoftMailAuth(ILoggerService logger, IBrowser? browser = null, string? redirectUri = null,
        string? clientId = null, string? authority = null,
        string? imapHost = null, int? imapPort = null, string? smtpHost = null, int? smtpPort = null)
    {
        _logger = logger;
        _browser = browser;
        _redirectUri = redirectUri;
        // A blank client ID is stored as null so that IsConfigured fails instead of sending an
        // empty ID to Microsoft.
        _clientId = string.IsNullOrWhiteSpace(clientId) ? null : clientId.Trim();
        _authority = string.IsNullOrWhiteSpace(authority) ? Authority : authority.Trim();
        ImapHost = string.IsNullOrWhiteSpace(imapHost) ? DefaultImapHost : imapHost.Trim();
        ImapPort = imapPort ?? DefaultImapPort;
        SmtpHost = string.IsNullOrWhiteSpace(smtpHost) ? DefaultSmtpHost : smtpHost.Trim();
        SmtpPort = smtpPort ?? DefaultSmtpPort;
    }

    /// <summary>
    /// True when this build knows how to run a sign‑in: it needs a registered client ID, the
    /// platform's system browser, and the registered redirect URI.
    /// </summary>
    public bool IsConfigured => _clientId is not null && _browser is not null
                                                      && !string.IsNullOrEmpty(_redirectUri);

    /// <summary>
    /// Only Office365 accounts that already hold a refresh token are renewed here.
    /// </summary>
    public bool Handles(EmailAccount account) => IsMicrosoftOAuth(account);

    public static bool IsMicrosoftOAuth(EmailAccount account) =>
        account.AccountType == EmailAccountType.Office365 &&
        !string.IsNullOrEmpty(account.MicrosoftRefreshToken);

    /// <summary>Last issued access token per email address, with its expiry.</summary>
    private readonly ConcurrentDictionary<string, (string Token, DateTimeOffset ExpiresAt)> _tokens =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>One gate per address so two concurrent renewals cannot interleave a refresh exchange.</summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tokens are renewed five minutes before expiry, so a token handed out does not lapse in the
    /// middle of a request.
    /// </summary>
    private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Not thread-guarded: two first callers at once may each build a client, and the last one
    /// assigned is kept.
    /// </summary>
    private OidcClient Client => _oidc ??= new OidcClient(BuildOptions(_clientId, _redirectUri, _browser, _authority));

    /// <summary>
    /// Exposed as a pure function so the option set (scopes, loopback redirect, PKCE) is
    /// unit‑testable without trying to open a browser.
    /// </summary>
    public static OidcClientOptions BuildOptions(string? clientId, string? redirectUri, IBrowser? browser,
        string? authority = null) => new()
    {
        Authority = string.IsNullOrWhiteSpace(authority) ? Authority : authority,
        ClientId = clientId!,
        Scope = Scopes,
        RedirectUri = redirectUri,
        Browser = browser!,
        LoadProfile = false,      // the token account is identified by the user's typed address, not by a profile lookup
        Policy = new Policy
        {
            // Token‑only authentication: the id_token is never read.
            Discovery = new IdentityModel.Client.DiscoveryPolicy
            {
                ValidateIssuerName = false,
                ValidateEndpoints = false
            }
        }
    };

    /// <summary>
    /// Runs the interactive sign‑in and returns the refresh token and the first access token.
    /// The hint box in that window is pre‑filled with the typed address so the user does not
    /// have to retype it.
    /// </summary>
    public async Task<(string? RefreshToken, string? AccessToken, DateTimeOffset AccessTokenExpiresUtc, string? Error)>
        SignInAsync(string emailAddress, CancellationToken ct = default)
    {
        // Failures are returned in the Error slot rather than thrown; only a cancellation the
        // caller asked for propagates.
        if (!IsConfigured)
            return (null, null, default,
                "Sign in with Microsoft isn't set up in this version of the app.");

        try
        {
            var options = new LoginRequest
            {
                // Pre‑fill the account box; prompt=select_account makes a different address
                // sign in instead of silently reusing whoever is signed in in the browser.
                FrontChannelExtraParameters = new IdentityModel.Client.Parameters
                {
                    { "login_hint", emailAddress.Trim() },
                    { "prompt", "select_account" }
                }
            };

            // The state round-trip and PKCE checks happen inside OidcClient during this call.
            var result = await Client.LoginAsync(options, ct);

            if (result.IsError)
            {
                _logger.LogWarning($"[Microsoft] sign-in failed: {result.Error}");
                // Cancel and deny get their own wording; every other error code gets the generic
                // advice.
                return (null, null, default,
                    result.Error is "UserCancel" or "access_denied"
                        ? "Sign-in was cancelled."
                        : "Microsoft did not complete the sign-in. Try again, or ask your IT administrator whether TelnoTor is allowed.");
            }

            // No refresh token means offline access was refused by the tenant; access‑only tokens
            // expire after one hour and there is nothing to renew them with.
            if (string.IsNullOrEmpty(result.RefreshToken))
                return (null, null, default,
                    "Microsoft did not allow TelnoTor to stay signed in. Ask your IT administrator to allow offline access.");

            // When no expiry is reported, 50 minutes is assumed; with the five-minute margin the
            // token is renewed after about 45 minutes.
            var expires = result.AccessTokenExpiration == default
                ? DateTimeOffset.UtcNow.AddMinutes(50)
                : result.AccessTokenExpiration;
            // The cache key is the address as typed, trimmed; lookups ignore case.
            _tokens[emailAddress.Trim()] = (result.AccessToken!, expires);
            return (result.RefreshToken, result.AccessToken, expires, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[Microsoft] sign-in error ({ex.GetType().Name})");
            return (null, null, default, UserFacingError.Explain(ex, "Microsoft sign-in did not finish"));
        }
    }

    // ---- IMailOAuthTokenSource ---- run for the mailbox service on every connect and request -----------

    public async Task<string> GetAccessTokenAsync(EmailAccount account, CancellationToken ct = default)
    {
        // Fast path with no lock: a cached token that has more than five minutes left is returned
        // without waiting.
        var key = account.EmailAddress.Trim();
        if (_tokens.TryGetValue(key, out var known) && known.ExpiresAt - RenewBefore > DateTimeOffset.UtcNow)
            return known.Token;

        // These checks run only when the cache misses, so a still-valid cached token is served
        // even when sign-in is not configured.
        if (!IsConfigured)
            throw new MailSignInRequiredException(
                "Sign in with Microsoft isn't set up in this version of the app.");

        if (string.IsNullOrEmpty(account.MicrosoftRefreshToken))
            throw new MailSignInRequiredException("Sign in to Microsoft again.");

        // One semaphore per address is kept for the life of this object, and none is ever removed.
        var gate = _gates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            // Re‑check: a caller ahead of us may have refreshed while we waited.
            if (_tokens.TryGetValue(key, out known) && known.ExpiresAt - RenewBefore > DateTimeOffset.UtcNow)
                return known.Token;

            // Runs under the gate, so at most one refresh exchange per address is in flight at a
            // time.
            var result = await Client.RefreshTokenAsync(account.MicrosoftRefreshToken, null, null, ct);
            if (result.IsError)
            {
                _logger.LogWarning($"[Microsoft] token refresh refused: {result.Error}");

                // invalid_grant: the refresh token is revoked, expired, or the permission was
                // taken — the user has to sign in again; retrying will not help.
                if (result.Error is "invalid_grant" or "interaction_required" or "unauthorized_client")
                    throw new MailSignInRequiredException(
                        "Microsoft signed you out of this mailbox. Sign in to Microsoft again.");

                throw new IOException("Microsoft could not be reached to renew the sign-in.");
            }

            // Same 50-minute fallback as sign-in, when Microsoft reports no expiry.
            var expires = result.AccessTokenExpiration == default
                ? DateTimeOffset.UtcNow.AddMinutes(50)
                : result.AccessTokenExpiration;
            _tokens[key] = (result.AccessToken!, expires);

            // Microsoft normally keeps the same refresh token, but when it issues a new one the
            // old is dead — save the replacement onto the account or the NEXT renewal finds a
            // revoked token and the user is signed out with no clear reason.
            if (!string.IsNullOrEmpty(result.RefreshToken) && result.RefreshToken != account.MicrosoftRefreshToken)
            {
                // The account is updated before the event fires, so handlers can persist the
                // account as it now stands.
                account.MicrosoftRefreshToken = result.RefreshToken;
                RefreshTokenChanged?.Invoke(account);
            }

            return result.AccessToken!;
        }
        finally
        {
            // Released in finally so that a throw or a cancel does not leave this address locked
            // for good.
            gate.Release();
        }
    }

    /// <summary>Drops the cached token for an address — called when the account is removed.</summary>
    public void Forget(string emailAddress) => _tokens.TryRemove(emailAddress.Trim(), out _);
}
