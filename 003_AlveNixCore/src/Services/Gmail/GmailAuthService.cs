using System.Collections.Concurrent;
using AlveNix.Core.Auth;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Gmail.v1;
using Google.Apis.Services;
using Microsoft.Extensions.Configuration;

namespace AlveNix.Core.Services.Gmail;

/// <summary>
/// Turns a Gmail account's refresh token into a ready Gmail API client.
///
/// The access token is renewed by Google.Apis.Auth on its own (shortly before it runs out), from the
/// refresh token kept (encrypted) on the account; the tokens it gets live only in memory
/// (<see cref="MemoryTokenDataStore"/>). One client is kept per account and refresh token, so a new
/// token after a new sign-in gets a new client.
///
/// The Google client id/secret and the servers come from configuration ("Google:ClientId",
/// "Google:ClientSecret", "Google:TokenServerUrl", "Google:GmailApiUrl" — see <see cref="Configure"/>)
/// and can be set per instance; without a client id no Gmail client is made.
/// </summary>
public class GmailAuthService
{
    /// <summary>What AlveNix does with a Gmail mailbox: mail (read, label, send, delete) and the vacation responder.</summary>
    public static readonly string[] Scopes =
    {
        GmailService.Scope.MailGoogleCom,
        GmailService.Scope.GmailSettingsBasic,
    };

    // Defaults every new instance starts from; Configure sets them at start-up.
    private static string? _defaultClientId;
    private static string? _defaultClientSecret;
    private static string _defaultTokenServerUrl = GoogleAuthConsts.OidcTokenUrl;
    private static string _defaultApiBaseUrl = GmailService.DefaultBaseUri;

    private readonly ILoggerService? _logger;
    private readonly ConcurrentDictionary<string, (string RefreshToken, GmailService Service)> _services = new();

    public GmailAuthService(ILoggerService? logger = null)
    {
        _logger = logger;
        ClientId = _defaultClientId;
        ClientSecret = _defaultClientSecret;
        TokenServerUrl = _defaultTokenServerUrl;
        ApiBaseUrl = _defaultApiBaseUrl;
    }

    /// <summary>Reads the "Google" section of appsettings.json into the defaults of every later instance.</summary>
    public static void Configure(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _defaultClientId = Read(configuration, "Google:ClientId") ?? _defaultClientId;
        _defaultClientSecret = Read(configuration, "Google:ClientSecret") ?? _defaultClientSecret;
        _defaultTokenServerUrl = Read(configuration, "Google:TokenServerUrl") ?? _defaultTokenServerUrl;
        _defaultApiBaseUrl = Read(configuration, "Google:GmailApiUrl") ?? _defaultApiBaseUrl;
    }

    private static string? Read(IConfiguration configuration, string key)
    {
        var value = configuration[key]?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>The OAuth client id of this app at Google.</summary>
    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }

    /// <summary>Where refresh tokens are exchanged for access tokens.</summary>
    public string TokenServerUrl { get; set; }

    /// <summary>The Gmail API server ("https://gmail.googleapis.com/").</summary>
    public string ApiBaseUrl { get; set; }

    /// <summary>Whether a Gmail client can be made at all (a client id is configured).</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ClientId);

    /// <summary>
    /// The Gmail API client for this account, signed in with its refresh token.
    /// Throws <see cref="MailSignInRequiredException"/> when the account has no refresh token or no
    /// client id is configured; a refresh token Google refuses surfaces on the first call as a
    /// <see cref="TokenResponseException"/> (see <see cref="IsSignInRefused"/>).
    /// </summary>
    public Task<GmailService> GetAuthenticatedServiceAsync(EmailAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        var refreshToken = account.GmailRefreshToken;
        if (string.IsNullOrEmpty(refreshToken) && !string.IsNullOrEmpty(account.EncryptedGmailRefreshToken))
            refreshToken = Security.SecureCredentialHelper.DecryptPassword(account.EncryptedGmailRefreshToken) ?? string.Empty;
        if (string.IsNullOrEmpty(refreshToken))
            throw new MailSignInRequiredException("This Gmail account has no Google sign-in. Remove it and add it again.");
        if (!IsConfigured)
            throw new MailSignInRequiredException("Google sign-in is not set up for this app.");

        if (_services.TryGetValue(account.Id, out var cached) && cached.RefreshToken == refreshToken)
            return Task.FromResult(cached.Service);

        // Only the refresh step of the flow is used, against TokenServerUrl.
        var flow = new AuthorizationCodeFlow(new AuthorizationCodeFlow.Initializer(
            GoogleAuthConsts.OidcAuthorizationUrl, TokenServerUrl)
        {
            ClientSecrets = new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret },
            Scopes = Scopes,
            DataStore = new MemoryTokenDataStore(),
        });
        // Only the refresh token is known; the first call fetches an access token with it.
        var credential = new UserCredential(flow, account.EmailAddress, new TokenResponse { RefreshToken = refreshToken });
        var service = new GmailService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "AlveNix",
            BaseUri = ApiBaseUrl,
        });

        if (_services.TryRemove(account.Id, out var old))
            old.Service.Dispose();
        _services[account.Id] = (refreshToken, service);
        _logger?.LogInformation("[Gmail] API client ready for an account.");
        return Task.FromResult(service);
    }

    /// <summary>Drops the account's client (signed out, removed, or its token was refused).</summary>
    public void Forget(string accountId)
    {
        if (_services.TryRemove(accountId, out var old))
            old.Service.Dispose();
    }

    /// <summary>
    /// True when Google refused the refresh token for good (revoked, expired, or the client is not
    /// allowed) — only signing in again helps; anything else may pass on a retry.
    /// </summary>
    public static bool IsSignInRefused(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is MailSignInRequiredException) return true;
            if (e is TokenResponseException tre)
            {
                var code = tre.Error?.Error;
                return code is "invalid_grant" or "unauthorized_client" or "invalid_client";
            }
        }
        return false;
    }
}
