// Stand-in for Microsoft sign-in (the Microsoft identity platform v2.0 that MicrosoftMailAuth uses for
// "Sign in with Microsoft": authority https://login.microsoftonline.com/common/v2.0, authorization
// code + PKCE, refresh tokens, the Outlook IMAP/SMTP scopes for XOAUTH2). Under /microsoft:
//   /microsoft/{tenant}/v2.0/.well-known/openid-configuration, /microsoft/{tenant}/discovery/v2.0/keys,
//   /microsoft/{tenant}/oauth2/v2.0/authorize (signs in the login_hint address, no password page),
//   /microsoft/{tenant}/oauth2/v2.0/token, /microsoft/{tenant}/oauth2/v2.0/logout,
//   /microsoft/oidc/userinfo, and /microsoft/introspect (RFC 7662, for a mail server checking an
//   XOAUTH2 token). Test-control routes under /_test/microsoft.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SignInServer;

/// <summary>
/// Serves Microsoft-style sign-in routes from options and shared services fetched once in Map. The
/// authorize route checks the tenant, client, redirect, response type, scopes, PKCE method and the
/// denial setting. It then builds a user from the login hint and redirects back with a one-time
/// code. The token route redeems that code or a stored refresh token, and Issue signs the access
/// token, adds an id token when openid was granted, and stores a new refresh token under the
/// store's lock. Userinfo and introspection accept only signed tokens with this issuer and the
/// Outlook audience. Per-provider settings are copied under the same lock on each request.
/// </summary>
public sealed class MicrosoftOptions
{
    /// <summary>Application (client) ids registered; empty: any client id is accepted.</summary>
    public List<string> ClientIds { get; set; } = new();

    /// <summary>The directory (tenant) id the signed-in accounts belong to.</summary>
    public string TenantId { get; set; } = "9188040d-6c67-4c5b-b112-36a304b66dad";

    /// <summary>Signed in when the app sends no login_hint.</summary>
    public string DefaultEmail { get; set; } = "tester@alvenix.test";
}

public static class MicrosoftEndpoints
{
    public const string Provider = "microsoft";

    public static void Map(WebApplication app)
    {
        var options = app.Services.GetRequiredService<MicrosoftOptions>();
        var server = app.Services.GetRequiredService<SignInOptions>();
        var store = app.Services.GetRequiredService<StateStore>();
        var signer = app.Services.GetRequiredService<TokenSigner>();
        var codes = app.Services.GetRequiredService<AuthCodes>();

        string Root(HttpRequest r) => server.BaseUrl(r) + "/microsoft";
        string Issuer(HttpRequest r) => $"{Root(r)}/{options.TenantId}/v2.0";

        bool KnownTenant(string tenant) =>
            tenant is "common" or "organizations" or "consumers"
            || string.Equals(tenant, options.TenantId, StringComparison.OrdinalIgnoreCase);

        bool KnownClient(string? clientId) =>
            !string.IsNullOrEmpty(clientId)
            && (options.ClientIds.Count == 0 || options.ClientIds.Contains(clientId, StringComparer.OrdinalIgnoreCase));

        ProviderSettings Settings()
        {
            lock (store.Gate)
            {
                var s = store.SettingsFor(Provider);
                return new ProviderSettings
                {
                    DenySignIn = s.DenySignIn,
                    RefuseOfflineAccess = s.RefuseOfflineAccess,
                    AccessTokenLifetimeSeconds = s.AccessTokenLifetimeSeconds ?? Math.Max(server.AccessTokenLifetimeSeconds - 1, 1),
                    // Microsoft hands out a new refresh token on every refresh.
                    RotateRefreshTokens = s.RotateRefreshTokens ?? true,
                };
            }
        }

        // Microsoft's errors carry AADSTS codes besides the OAuth error.
        IResult Error(string error, int aadsts, string text, int status = 400) =>
            OAuth.TokenError(error, $"AADSTS{aadsts}: {text}", status, new JsonObject
            {
                ["error_codes"] = new JsonArray(aadsts),
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ssZ"),
                ["trace_id"] = Guid.NewGuid().ToString(),
                ["correlation_id"] = Guid.NewGuid().ToString(),
            });

        static bool AllowedScope(string s) =>
            s is "openid" or "profile" or "email" or "offline_access"
            || s.StartsWith("https://outlook.office.com/", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("https://outlook.office365.com/", StringComparison.OrdinalIgnoreCase);

        app.MapGet("/microsoft/{tenant}/v2.0/.well-known/openid-configuration", (string tenant, HttpRequest r) =>
        {
            if (!KnownTenant(tenant))
                return Error("invalid_tenant", 90002, $"Tenant '{tenant}' not found.");
            var root = $"{Root(r)}/{tenant}";
            return Results.Json(new JsonObject
            {
                // As Microsoft does for "common": the issuer names the tenant, not the path used.
                ["issuer"] = Issuer(r),
                ["authorization_endpoint"] = root + "/oauth2/v2.0/authorize",
                ["token_endpoint"] = root + "/oauth2/v2.0/token",
                ["end_session_endpoint"] = root + "/oauth2/v2.0/logout",
                ["jwks_uri"] = root + "/discovery/v2.0/keys",
                ["userinfo_endpoint"] = Root(r) + "/oidc/userinfo",
                ["introspection_endpoint"] = Root(r) + "/introspect",
                ["response_types_supported"] = new JsonArray("code"),
                ["response_modes_supported"] = new JsonArray("query"),
                ["scopes_supported"] = new JsonArray("openid", "profile", "email", "offline_access"),
                ["subject_types_supported"] = new JsonArray("pairwise"),
                ["id_token_signing_alg_values_supported"] = new JsonArray("RS256"),
                ["token_endpoint_auth_methods_supported"] = new JsonArray("client_secret_post", "client_secret_basic", "none"),
                ["code_challenge_methods_supported"] = new JsonArray("plain", "S256"),
                ["claims_supported"] = new JsonArray("sub", "iss", "aud", "exp", "iat", "name", "preferred_username", "email", "oid", "tid", "nonce"),
                ["tenant_region_scope"] = "EU",
            });
        });

        app.MapGet("/microsoft/{tenant}/discovery/v2.0/keys", () => Results.Json(signer.Jwks()));

        app.MapMethods("/microsoft/{tenant}/oauth2/v2.0/authorize", new[] { "GET", "POST" }, async (string tenant, HttpContext ctx) =>
        {
            var p = await OAuth.ParametersAsync(ctx.Request);
            p.TryGetValue("client_id", out var clientId);
            p.TryGetValue("redirect_uri", out var redirectUri);
            p.TryGetValue("state", out var state);
            if (!KnownTenant(tenant))
                return OAuth.Page("Sign in to your account", $"AADSTS90002: Tenant '{tenant}' not found.", 400);
            if (!KnownClient(clientId))
                return OAuth.Page("Sign in to your account",
                    $"AADSTS700016: Application with identifier '{clientId}' was not found in the directory.", 400);
            // No registered URIs are passed, so only http loopback or localhost redirects pass
            // here, whereas Microsoft accepts the redirect URIs registered for the application,
            // https ones included.
            if (!OAuth.IsAllowedRedirect(redirectUri, Array.Empty<string>()))
                return OAuth.Page("Sign in to your account",
                    "AADSTS50011: The redirect URI specified in the request does not match the redirect URIs configured for the application.", 400);
            if (p.GetValueOrDefault("response_type") != "code")
                return OAuth.RedirectError(redirectUri!, "unsupported_response_type", "AADSTS70005: response_type is not supported.", state);
            var scopes = OAuth.Scopes(p.GetValueOrDefault("scope"));
            // Only the OpenID scopes and Outlook resource scopes pass here, whereas Microsoft also
            // accepts scopes of other resources such as Microsoft Graph.
            if (scopes.Count == 0 || scopes.Any(s => !AllowedScope(s)))
                return OAuth.RedirectError(redirectUri!, "invalid_scope",
                    "AADSTS70011: The provided value for the input parameter 'scope' is not valid.", state);
            var method = p.GetValueOrDefault("code_challenge_method") ?? "plain";
            if (method is not ("S256" or "plain"))
                return OAuth.RedirectError(redirectUri!, "invalid_request", "AADSTS501481: The code_challenge_method is not supported.", state);
            if (Settings().DenySignIn)
                return OAuth.RedirectError(redirectUri!, "access_denied", "AADSTS65004: User declined to consent to access the app.", state);

            var email = (p.GetValueOrDefault("login_hint") is { Length: > 0 } hint ? hint : options.DefaultEmail).Trim().ToLowerInvariant();
            // The object id is hashed from the address, and sub is set equal to it for every
            // client; in Microsoft the directory assigns oid and sub differs per application.
            var user = new SignInUser
            {
                Subject = SubjectFor(email).ToString(),
                Email = email,
                Name = NameFor(email),
                TenantId = options.TenantId,
            };
            var code = codes.Create(Provider, clientId!, redirectUri!, p.GetValueOrDefault("code_challenge"), method,
                p.GetValueOrDefault("nonce"), string.Join(' ', scopes), user, Guid.NewGuid().ToString());
            app.Logger.LogInformation("[microsoft] signed in {Email} for {Client}", email, clientId);
            return Results.Redirect(OAuth.AppendQuery(redirectUri!, ("code", codes.Issue(code)), ("state", state),
                ("session_state", code.SessionId)));
        });

        app.MapPost("/microsoft/{tenant}/oauth2/v2.0/token", async (string tenant, HttpContext ctx) =>
        {
            if (!KnownTenant(tenant)) return Error("invalid_request", 90002, $"Tenant '{tenant}' not found.");
            if (!ctx.Request.HasFormContentType)
                return Error("invalid_request", 900144, "The request body must contain the following parameter: 'grant_type'.");
            var form = await ctx.Request.ReadFormAsync();
            // The client secret is discarded, so any secret or none is accepted, whereas Microsoft
            // requires a valid secret or certificate from confidential clients.
            var (clientId, _) = OAuth.Client(ctx.Request, form);
            if (!KnownClient(clientId))
                return Error("unauthorized_client", 700016, $"Application with identifier '{clientId}' was not found in the directory.");
            var settings = Settings();

            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                {
                    var code = codes.Take(OAuth.Nullable(form["code"]));
                    if (code == null || code.Provider != Provider || code.ClientId != clientId)
                        return Error("invalid_grant", 70008, "The provided authorization code or refresh token has expired due to inactivity.");
                    if (code.RedirectUri != form["redirect_uri"].ToString())
                        return Error("invalid_grant", 50148, "The redirect_uri does not match the one used in the authorization request.");
                    if (!OAuth.PkceHolds(code.CodeChallenge, code.CodeChallengeMethod, OAuth.Nullable(form["code_verifier"])))
                        return Error("invalid_grant", 501481, "The Code_Verifier does not match the code_challenge supplied in the authorization request.");
                    var grant = new RefreshGrant
                    {
                        Provider = Provider,
                        ClientId = code.ClientId,
                        Scope = code.Scope,
                        User = code.User,
                        IssuedUtc = DateTimeOffset.UtcNow,
                        AuthTimeUtc = code.AuthTimeUtc,
                        SessionId = code.SessionId,
                    };
                    return OAuth.NoStore(ctx, Issue(ctx.Request, grant, code.Nonce, settings, newRefreshToken: true));
                }
                case "refresh_token":
                {
                    var token = form["refresh_token"].ToString();
                    RefreshGrant? grant;
                    lock (store.Gate) store.State.RefreshTokens.TryGetValue(token, out grant);
                    if (grant == null || grant.Provider != Provider)
                        return Error("invalid_grant", 700082, "The refresh token has expired or was revoked. The user must sign in again.");
                    if (!string.Equals(grant.ClientId, clientId, StringComparison.OrdinalIgnoreCase))
                        return Error("invalid_grant", 700003, "The refresh token was issued to a different client.");
                    var rotate = settings.RotateRefreshTokens == true;
                    if (rotate) lock (store.Gate) { store.State.RefreshTokens.Remove(token); store.Save(); }
                    var body = Issue(ctx.Request, grant, null, settings, newRefreshToken: rotate);
                    if (!rotate) body["refresh_token"] = token;
                    return OAuth.NoStore(ctx, body);
                }
                default:
                    return Error("unsupported_grant_type", 70003, "The app requested an unsupported grant type.");
            }
        });

        app.MapMethods("/microsoft/{tenant}/oauth2/v2.0/logout", new[] { "GET", "POST" }, async (HttpContext ctx) =>
        {
            var p = await OAuth.ParametersAsync(ctx.Request);
            var redirect = p.GetValueOrDefault("post_logout_redirect_uri");
            // Only loopback post-logout redirects are followed and no sign-in state is cleared,
            // whereas Microsoft signs the user out and redirects to URIs registered for the app.
            if (!string.IsNullOrEmpty(redirect) && OAuth.IsAllowedRedirect(redirect, Array.Empty<string>()))
                return Results.Redirect(OAuth.AppendQuery(redirect, ("state", p.GetValueOrDefault("state"))));
            return OAuth.Page("You signed out of your account", "It's a good idea to close all browser windows.");
        });

        JsonObject? ReadAccess(HttpRequest r, string? token)
        {
            var claims = signer.Read(token);
            return claims != null && claims.Str("iss") == Issuer(r) && claims.Str("aud") == "https://outlook.office.com"
                ? claims
                : null;
        }

        // Microsoft serves userinfo from Microsoft Graph and needs a Graph-audience token, while
        // this route accepts the Outlook-audience access tokens issued below.
        app.MapGet("/microsoft/oidc/userinfo", async (HttpContext ctx) =>
        {
            var claims = ReadAccess(ctx.Request, await OAuth.BearerAsync(ctx.Request));
            if (claims == null)
            {
                ctx.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
                return Results.StatusCode(401);
            }
            return Results.Json(new JsonObject
            {
                ["sub"] = claims.Str("sub"),
                ["name"] = claims.Str("name"),
                ["email"] = claims.Str("email"),
                ["preferred_username"] = claims.Str("upn"),
                ["active"] = true,
            });
        });

        // RFC 7662 for a mail server checking an XOAUTH2 token: POST token=..., GET ?token=..., or Bearer.
        app.MapMethods("/microsoft/introspect", new[] { "GET", "POST" }, async (HttpContext ctx) =>
        {
            string? token = ctx.Request.Query["token"];
            if (string.IsNullOrEmpty(token) && HttpMethods.IsPost(ctx.Request.Method))
            {
                if (ctx.Request.HasFormContentType)
                    token = (await ctx.Request.ReadFormAsync())["token"];
                else
                {
                    // A mail server may post "token=..." without naming the content type.
                    using var reader = new StreamReader(ctx.Request.Body);
                    token = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(await reader.ReadToEndAsync())["token"];
                }
            }
            if (string.IsNullOrEmpty(token)) token = await OAuth.BearerAsync(ctx.Request);
            var claims = ReadAccess(ctx.Request, token);
            if (claims == null) return Results.Json(new JsonObject { ["active"] = false });
            return Results.Json(new JsonObject
            {
                ["active"] = true,
                ["sub"] = claims.Str("sub"),
                ["email"] = claims.Str("email"),
                ["username"] = claims.Str("upn"),
                ["scope"] = claims.Str("scp"),
                ["client_id"] = claims.Str("appid"),
                ["exp"] = claims["exp"]?.DeepClone(),
                ["token_type"] = "Bearer",
            });
        });

        // ---- test control ----------------------------------------------------------------------

        app.MapPost("/_test/microsoft/revoke-refresh-tokens", (string? email) =>
        {
            int count;
            lock (store.Gate)
            {
                var keys = store.State.RefreshTokens
                    .Where(kv => kv.Value.Provider == Provider
                                 && (email == null || string.Equals(kv.Value.User.Email, email, StringComparison.OrdinalIgnoreCase)))
                    .Select(kv => kv.Key).ToList();
                foreach (var k in keys) store.State.RefreshTokens.Remove(k);
                count = keys.Count;
                store.Save();
            }
            return Results.Json(new JsonObject { ["revoked"] = count });
        });

        TestControl.MapSettings(app, Provider);

        JsonObject Issue(HttpRequest request, RefreshGrant grant, string? nonce, ProviderSettings settings, bool newRefreshToken)
        {
            var user = grant.User;
            var now = OAuth.Now();
            var lifetime = settings.AccessTokenLifetimeSeconds ?? 3599;
            var scopes = OAuth.Scopes(grant.Scope);
            var resource = scopes.Where(s => s.Contains("://", StringComparison.Ordinal)).ToList();
            var iss = Issuer(request);
            var access = new JsonObject
            {
                ["aud"] = "https://outlook.office.com",
                ["iss"] = iss,
                ["iat"] = now,
                ["nbf"] = now,
                ["exp"] = now + lifetime,
                ["appid"] = grant.ClientId,
                ["name"] = user.Name,
                ["oid"] = user.Subject,
                ["sub"] = user.Subject,
                ["tid"] = user.TenantId,
                ["upn"] = user.Email,
                ["unique_name"] = user.Email,
                ["email"] = user.Email,
                ["scp"] = string.Join(' ', resource.Select(s => s[(s.LastIndexOf('/') + 1)..])),
                ["ver"] = "1.0",
            };
            var body = new JsonObject
            {
                ["token_type"] = "Bearer",
                // Microsoft answers with the resource scopes it granted (offline_access and openid not listed).
                ["scope"] = string.Join(' ', resource),
                ["expires_in"] = lifetime,
                ["ext_expires_in"] = lifetime,
                ["access_token"] = signer.Sign(access),
            };
            if (scopes.Contains("openid"))
            {
                var id = new JsonObject
                {
                    ["aud"] = grant.ClientId,
                    ["iss"] = iss,
                    ["iat"] = now,
                    ["nbf"] = now,
                    ["exp"] = now + 3600,
                    ["sub"] = user.Subject,
                    ["oid"] = user.Subject,
                    ["tid"] = user.TenantId,
                    ["ver"] = "2.0",
                };
                if (nonce != null) id["nonce"] = nonce;
                if (scopes.Contains("profile")) { id["name"] = user.Name; id["preferred_username"] = user.Email; }
                if (scopes.Contains("email")) id["email"] = user.Email;
                body["id_token"] = signer.Sign(id);
            }
            if (newRefreshToken && scopes.Contains("offline_access") && !settings.RefuseOfflineAccess)
            {
                var refresh = "M.C5" + B64.Random(48);
                lock (store.Gate)
                {
                    store.State.RefreshTokens[refresh] = grant;
                    store.Save();
                }
                body["refresh_token"] = refresh;
            }
            return body;
        }
    }

    /// <summary>A stable object id for an address, so the same person keeps the same id.</summary>
    public static Guid SubjectFor(string email) =>
        new(MD5.HashData(Encoding.UTF8.GetBytes("microsoft:" + email.ToLowerInvariant())));

    public static string NameFor(string email)
    {
        var local = email.Split('@')[0];
        var words = local.Split('.', '_', '-').Where(w => w.Length > 0)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]);
        return string.Join(' ', words);
    }
}
