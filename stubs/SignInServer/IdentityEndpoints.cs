// Stand-in for Telnotor identity, the OIDC sign-in service of the company (what
// Telnotor.Identity.Client / IdentityModel.OidcClient and Core's AccessGuard talk to): discovery,
// JWKS, authorize (signs the one configured test user in, without a password page), token
// (authorization_code with PKCE, refresh_token), userinfo, end-session, revocation, introspection,
// and the remote access status: GET /access-status/{sub}, POST /access-status/{sub}/wiped.
// Test-control routes under /_test/identity set a user's access to removed, change the user the
// sign-in page signs in, revoke refresh tokens and shorten token lifetimes.
using System.Text.Json.Nodes;

namespace SignInServer;

public sealed class IdentityOptions
{
    /// <summary>Client ids the service knows; empty: any client id is accepted.</summary>
    public List<string> ClientIds { get; set; } = new();

    /// <summary>Redirect URIs registered besides loopback ones.</summary>
    public List<string> RedirectUris { get; set; } = new();

    public List<string> Scopes { get; set; } = new();

    /// <summary>The test user from the "TestUser" section (or TestUser__* environment variables).</summary>
    public SignInUser User { get; set; } = new();
}

public static class IdentityEndpoints
{
    public const string Provider = "identity";

    public static void Map(WebApplication app)
    {
        var options = app.Services.GetRequiredService<IdentityOptions>();
        var server = app.Services.GetRequiredService<SignInOptions>();
        var store = app.Services.GetRequiredService<StateStore>();
        var signer = app.Services.GetRequiredService<TokenSigner>();
        var codes = app.Services.GetRequiredService<AuthCodes>();

        string Issuer(HttpRequest r) => server.BaseUrl(r);

        SignInUser CurrentUser()
        {
            lock (store.Gate) return store.State.IdentityUser ?? options.User;
        }

        bool IsRemoved(string subject)
        {
            lock (store.Gate)
                return store.State.AccessStatus.TryGetValue(subject, out var s) && s.Removed;
        }

        ProviderSettings Settings()
        {
            lock (store.Gate)
            {
                var s = store.SettingsFor(Provider);
                return new ProviderSettings
                {
                    DenySignIn = s.DenySignIn,
                    RefuseOfflineAccess = s.RefuseOfflineAccess,
                    AccessTokenLifetimeSeconds = s.AccessTokenLifetimeSeconds ?? server.AccessTokenLifetimeSeconds,
                    RotateRefreshTokens = s.RotateRefreshTokens ?? server.RotateRefreshTokens,
                };
            }
        }

        bool KnownClient(string? clientId) =>
            !string.IsNullOrEmpty(clientId)
            && (options.ClientIds.Count == 0 || options.ClientIds.Contains(clientId, StringComparer.Ordinal));

        // ---- discovery ------------------------------------------------------------------------

        app.MapGet("/.well-known/openid-configuration", (HttpRequest r) =>
        {
            var iss = Issuer(r);
            return Results.Json(new JsonObject
            {
                ["issuer"] = iss,
                ["jwks_uri"] = iss + "/.well-known/openid-configuration/jwks",
                ["authorization_endpoint"] = iss + "/connect/authorize",
                ["token_endpoint"] = iss + "/connect/token",
                ["userinfo_endpoint"] = iss + "/connect/userinfo",
                ["end_session_endpoint"] = iss + "/connect/endsession",
                ["revocation_endpoint"] = iss + "/connect/revocation",
                ["introspection_endpoint"] = iss + "/connect/introspect",
                ["frontchannel_logout_supported"] = false,
                ["backchannel_logout_supported"] = false,
                ["scopes_supported"] = new JsonArray(options.Scopes.Select(s => (JsonNode)s).ToArray()),
                ["claims_supported"] = new JsonArray("sub", "name", "preferred_username", "email", "email_verified", "role", "tenant_id"),
                ["grant_types_supported"] = new JsonArray("authorization_code", "refresh_token"),
                ["response_types_supported"] = new JsonArray("code"),
                ["response_modes_supported"] = new JsonArray("query"),
                ["token_endpoint_auth_methods_supported"] = new JsonArray("client_secret_basic", "client_secret_post", "none"),
                ["id_token_signing_alg_values_supported"] = new JsonArray("RS256"),
                ["subject_types_supported"] = new JsonArray("public"),
                ["code_challenge_methods_supported"] = new JsonArray("plain", "S256"),
                ["request_parameter_supported"] = false,
            });
        });

        app.MapGet("/.well-known/openid-configuration/jwks", () => Results.Json(signer.Jwks()));

        // ---- authorize: signs the configured test user in and sends the code back -------------------

        app.MapMethods("/connect/authorize", new[] { "GET", "POST" }, async (HttpContext ctx) =>
        {
            var p = await OAuth.ParametersAsync(ctx.Request);
            p.TryGetValue("client_id", out var clientId);
            p.TryGetValue("redirect_uri", out var redirectUri);
            p.TryGetValue("state", out var state);

            // Without a known client and a redirect URI it may use, nothing is sent back to it.
            if (!KnownClient(clientId))
                return OAuth.Page("Sign-in error", "Unknown client.", 400);
            if (!OAuth.IsAllowedRedirect(redirectUri, options.RedirectUris))
                return OAuth.Page("Sign-in error", "The redirect URI is not registered for this client.", 400);

            if (p.GetValueOrDefault("response_type") != "code")
                return OAuth.RedirectError(redirectUri!, "unsupported_response_type", "Only the code flow is supported.", state);
            var scopes = OAuth.Scopes(p.GetValueOrDefault("scope"));
            if (!scopes.Contains("openid"))
                return OAuth.RedirectError(redirectUri!, "invalid_scope", "The openid scope is required.", state);
            var unknown = scopes.Where(s => !options.Scopes.Contains(s)).ToList();
            if (unknown.Count > 0)
                return OAuth.RedirectError(redirectUri!, "invalid_scope", "Unknown scope: " + string.Join(' ', unknown), state);
            var challenge = p.GetValueOrDefault("code_challenge");
            var method = p.GetValueOrDefault("code_challenge_method") ?? "plain";
            if (string.IsNullOrEmpty(challenge))
                return OAuth.RedirectError(redirectUri!, "invalid_request", "code challenge required", state);
            if (method is not ("S256" or "plain"))
                return OAuth.RedirectError(redirectUri!, "invalid_request", "transform algorithm not supported", state);

            // No password or consent page is shown here: the stored test user, or the configured
            // one when none is stored, is signed in at once. A real OpenID Connect provider
            // authenticates the person first. At this step only DenySignIn or a removed access
            // status makes sign-in fail.
            var user = CurrentUser();
            if (Settings().DenySignIn)
                return OAuth.RedirectError(redirectUri!, "access_denied", "The user did not allow the sign-in.", state);
            if (IsRemoved(user.Subject))
                return OAuth.RedirectError(redirectUri!, "access_denied", "Your access to Telnotor has been removed by your company.", state);

            var grant = codes.Create(Provider, clientId!, redirectUri!, challenge, method,
                p.GetValueOrDefault("nonce"), string.Join(' ', scopes), user, B64.Random(16));
            var code = codes.Issue(grant);
            app.Logger.LogInformation("[identity] signed in {Email} for {Client}", user.Email, clientId);
            return Results.Redirect(OAuth.AppendQuery(redirectUri!, ("code", code), ("scope", grant.Scope),
                ("state", state), ("session_state", grant.SessionId), ("iss", Issuer(ctx.Request))));
        });

        // ---- token -----------------------------------------------------------------------------

        app.MapPost("/connect/token", async (HttpContext ctx) =>
        {
            if (!ctx.Request.HasFormContentType)
                return OAuth.TokenError("invalid_request", "The request must be form-encoded.");
            var form = await ctx.Request.ReadFormAsync();
            // The client secret is read and thrown away, so any listed client id passes, or any
            // non-empty id when ClientIds is empty. Discovery still advertises client_secret_basic
            // and client_secret_post, under which a real provider rejects a wrong secret.
            var (clientId, _) = OAuth.Client(ctx.Request, form);
            if (!KnownClient(clientId))
                return OAuth.TokenError("invalid_client", "Unknown client.", 401);
            var settings = Settings();

            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                {
                    var code = codes.Take(OAuth.Nullable(form["code"]));
                    if (code == null || code.Provider != Provider)
                        return OAuth.TokenError("invalid_grant", "The authorization code is unknown, used or expired.");
                    if (code.ClientId != clientId)
                        return OAuth.TokenError("invalid_grant", "The code was issued to another client.");
                    if (code.RedirectUri != form["redirect_uri"].ToString())
                        return OAuth.TokenError("invalid_grant", "The redirect URI does not match the one of the request.");
                    if (!OAuth.PkceHolds(code.CodeChallenge, code.CodeChallengeMethod, OAuth.Nullable(form["code_verifier"])))
                        return OAuth.TokenError("invalid_grant", "The code verifier does not match the code challenge.");
                    if (IsRemoved(code.User.Subject))
                        return OAuth.TokenError("invalid_grant", "Access to this account was removed.");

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
                    lock (store.Gate)
                        store.State.RefreshTokens.TryGetValue(token, out grant);
                    if (grant == null || grant.Provider != Provider)
                        return OAuth.TokenError("invalid_grant", "The refresh token is unknown, revoked or expired.");
                    if (grant.ClientId != clientId)
                        return OAuth.TokenError("invalid_grant", "The refresh token was issued to another client.");
                    if (IsRemoved(grant.User.Subject))
                    {
                        lock (store.Gate) { store.State.RefreshTokens.Remove(token); store.Save(); }
                        return OAuth.TokenError("invalid_grant", "Access to this account was removed.");
                    }
                    // A narrower scope may be asked for; a wider one may not.
                    var asked = OAuth.Scopes(OAuth.Nullable(form["scope"]));
                    var granted = OAuth.Scopes(grant.Scope);
                    if (asked.Count > 0 && asked.Any(s => !granted.Contains(s)))
                        return OAuth.TokenError("invalid_scope", "The scope asked for exceeds the one granted.");
                    var rotate = settings.RotateRefreshTokens == true;
                    if (rotate)
                        lock (store.Gate) { store.State.RefreshTokens.Remove(token); store.Save(); }
                    var body = Issue(ctx.Request, grant, nonce: null, settings, newRefreshToken: rotate,
                        scope: asked.Count > 0 ? string.Join(' ', asked) : null);
                    if (!rotate) body["refresh_token"] = token;
                    return OAuth.NoStore(ctx, body);
                }
                default:
                    return OAuth.TokenError("unsupported_grant_type", "Supported: authorization_code, refresh_token.");
            }
        });

        // ---- userinfo --------------------------------------------------------------------------

        app.MapMethods("/connect/userinfo", new[] { "GET", "POST" }, async (HttpContext ctx) =>
        {
            var claims = signer.Read(await OAuth.BearerAsync(ctx.Request));
            if (claims == null || claims.Str("iss") != Issuer(ctx.Request) || claims.Str("sub") is not { } sub)
            {
                ctx.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
                return Results.StatusCode(401);
            }
            var scopes = OAuth.Scopes(claims.Str("scope"));
            var info = new JsonObject { ["sub"] = sub };
            if (scopes.Contains("profile"))
            {
                info["name"] = claims.Str("name");
                info["preferred_username"] = claims.Str("preferred_username");
            }
            if (claims.Str("tenant_id") is { } tid) info["tenant_id"] = tid;
            if (scopes.Contains("email"))
            {
                info["email"] = claims.Str("email");
                info["email_verified"] = true;
            }
            if (scopes.Contains("roles") && claims["role"] != null)
                info["role"] = claims["role"]!.DeepClone();
            return Results.Json(info);
        });

        // ---- end-session, revocation, introspection --------------------------------------------

        app.MapMethods("/connect/endsession", new[] { "GET", "POST" }, async (HttpContext ctx) =>
        {
            var p = await OAuth.ParametersAsync(ctx.Request);
            var hint = signer.Read(p.GetValueOrDefault("id_token_hint"), allowExpired: true);
            var redirect = p.GetValueOrDefault("post_logout_redirect_uri");
            if (hint?.Str("sub") is { } sub)
            {
                // Signing out ends the session: the refresh tokens of that user at that client go.
                var client = hint.Str("aud");
                lock (store.Gate)
                {
                    foreach (var key in store.State.RefreshTokens
                                 .Where(kv => kv.Value.Provider == Provider && kv.Value.User.Subject == sub
                                              && (client == null || kv.Value.ClientId == client))
                                 .Select(kv => kv.Key).ToList())
                        store.State.RefreshTokens.Remove(key);
                    store.Save();
                }
                app.Logger.LogInformation("[identity] signed out {Sub}", sub);
            }
            if (!string.IsNullOrEmpty(redirect) && hint != null && OAuth.IsAllowedRedirect(redirect, options.RedirectUris))
                return Results.Redirect(OAuth.AppendQuery(redirect, ("state", p.GetValueOrDefault("state"))));
            return OAuth.Page("Signed out", "You are signed out of Telnotor.");
        });

        app.MapPost("/connect/revocation", async (HttpContext ctx) =>
        {
            if (!ctx.Request.HasFormContentType) return OAuth.TokenError("invalid_request", "The request must be form-encoded.");
            var form = await ctx.Request.ReadFormAsync();
            // Revocation here takes no client credentials and does not check which client the
            // token was issued to, both of which RFC 7009 requires; anyone holding one of this
            // provider's refresh tokens can revoke it. An access token sent here is not tracked,
            // so it stays usable until it expires. The reply is 200 whatever the token.
            var token = form["token"].ToString();
            lock (store.Gate)
            {
                if (store.State.RefreshTokens.TryGetValue(token, out var g) && g.Provider == Provider)
                {
                    store.State.RefreshTokens.Remove(token);
                    store.Save();
                }
            }
            return Results.Ok();
        });

        app.MapPost("/connect/introspect", async (HttpContext ctx) =>
        {
            // Introspection here takes no caller credentials, whereas RFC 7662 has the caller
            // authenticate. An access token counts as active when signer.Read returns its claims,
            // the issuer matches this server and the user's access is not removed. A stored
            // refresh token gets active set from the removal flag.
            if (!ctx.Request.HasFormContentType) return OAuth.TokenError("invalid_request", "The request must be form-encoded.");
            var form = await ctx.Request.ReadFormAsync();
            var token = form["token"].ToString();
            var claims = signer.Read(token);
            if (claims != null && claims.Str("iss") == Issuer(ctx.Request) && claims.Str("sub") is { } sub && !IsRemoved(sub))
            {
                claims["active"] = true;
                return Results.Json(claims);
            }
            lock (store.Gate)
            {
                if (store.State.RefreshTokens.TryGetValue(token, out var g) && g.Provider == Provider)
                    return Results.Json(new JsonObject
                    {
                        ["active"] = !IsRemoved(g.User.Subject),
                        ["sub"] = g.User.Subject,
                        ["client_id"] = g.ClientId,
                        ["scope"] = g.Scope,
                        ["token_type"] = "refresh_token",
                    });
            }
            return Results.Json(new JsonObject { ["active"] = false });
        });

        // ---- remote access status (AccessGuard) ----------------------------------------------------

        app.MapGet("/access-status/{sub}", (string sub) =>
        {
            if (!Guid.TryParse(sub, out _))
                return Results.Json(new JsonObject { ["error"] = "The subject must be a GUID." }, statusCode: 400);
            lock (store.Gate)
            {
                store.State.AccessStatus.TryGetValue(sub, out var status);
                return Results.Json(new JsonObject
                {
                    ["subject"] = sub,
                    ["removed"] = status?.Removed == true,
                    ["removedAt"] = status?.RemovedUtc?.ToString("O"),
                });
            }
        });

        app.MapPost("/access-status/{sub}/wiped", async (string sub, HttpRequest request) =>
        {
            if (!Guid.TryParse(sub, out _))
                return Results.Json(new JsonObject { ["error"] = "The subject must be a GUID." }, statusCode: 400);
            var body = await JsonBody.ReadAsync(request);
            lock (store.Gate)
            {
                if (!store.State.AccessStatus.TryGetValue(sub, out var status))
                    store.State.AccessStatus[sub] = status = new AccessStatus();
                status.Wipes.Add(new WipeReport
                {
                    ReceivedUtc = DateTimeOffset.UtcNow,
                    App = body.Str("app"),
                    Platform = body.Str("platform"),
                    Device = body.Str("device"),
                    Complete = body.Bool("complete") == true,
                });
                store.Save();
            }
            app.Logger.LogInformation("[identity] wipe reported for {Sub}", sub);
            return Results.NoContent();
        });

        // ---- test control ----------------------------------------------------------------------

        string Subject(string sub) => sub is "current" or "me" ? CurrentUser().Subject : sub;

        // Sets (or clears) the removal of a user's access: body {"removed": true|false}, default true.
        app.MapPost("/_test/identity/access-status/{sub}", async (string sub, HttpRequest request) =>
        {
            var body = await JsonBody.ReadAsync(request);
            var removed = body.Bool("removed") ?? true;
            sub = Subject(sub);
            lock (store.Gate)
            {
                if (!store.State.AccessStatus.TryGetValue(sub, out var status))
                    store.State.AccessStatus[sub] = status = new AccessStatus();
                status.Removed = removed;
                status.RemovedUtc = removed ? DateTimeOffset.UtcNow : null;
                store.Save();
                return Results.Json(status);
            }
        });

        app.MapGet("/_test/identity/access-status/{sub}", (string sub) =>
        {
            sub = Subject(sub);
            lock (store.Gate)
                return Results.Json(store.State.AccessStatus.TryGetValue(sub, out var s) ? s : new AccessStatus());
        });

        app.MapGet("/_test/identity/user", () => Results.Json(CurrentUser()));

        // Changes who the sign-in page signs in (fields left out keep the configured user's).
        app.MapMethods("/_test/identity/user", new[] { "POST", "PUT" }, async (HttpRequest request) =>
        {
            var body = await JsonBody.ReadAsync(request);
            var baseUser = options.User;
            var user = new SignInUser
            {
                Subject = body.Str("subject") ?? body.Str("sub") ?? baseUser.Subject,
                Email = body.Str("email") ?? baseUser.Email,
                Name = body.Str("name") ?? baseUser.Name,
                TenantId = body.Str("tenantId") ?? body.Str("tenant_id") ?? baseUser.TenantId,
                Roles = body.Strings("roles") ?? baseUser.Roles,
            };
            if (!Guid.TryParse(user.Subject, out _))
                return Results.Json(new JsonObject { ["error"] = "subject must be a GUID" }, statusCode: 400);
            lock (store.Gate) { store.State.IdentityUser = user; store.Save(); }
            return Results.Json(user);
        });

        app.MapDelete("/_test/identity/user", () =>
        {
            lock (store.Gate) { store.State.IdentityUser = null; store.Save(); }
            return Results.Json(options.User);
        });

        app.MapPost("/_test/identity/revoke-refresh-tokens", (string? sub) =>
        {
            int count;
            lock (store.Gate)
            {
                var keys = store.State.RefreshTokens
                    .Where(kv => kv.Value.Provider == Provider && (sub == null || kv.Value.User.Subject == Subject(sub)))
                    .Select(kv => kv.Key).ToList();
                foreach (var k in keys) store.State.RefreshTokens.Remove(k);
                count = keys.Count;
                store.Save();
            }
            return Results.Json(new JsonObject { ["revoked"] = count });
        });

        TestControl.MapSettings(app, Provider);
    }

    /// <summary>The token response: access token, id_token and (when offline access was granted) a refresh token.</summary>
    private static JsonObject Issue(HttpRequest request, RefreshGrant grant, string? nonce, ProviderSettings settings,
        bool newRefreshToken, string? scope = null)
    {
        var services = request.HttpContext.RequestServices;
        var signer = services.GetRequiredService<TokenSigner>();
        var store = services.GetRequiredService<StateStore>();
        var iss = services.GetRequiredService<SignInOptions>().BaseUrl(request);
        var user = grant.User;
        var now = OAuth.Now();
        var lifetime = settings.AccessTokenLifetimeSeconds ?? 3600;
        var scopes = OAuth.Scopes(scope ?? grant.Scope);
        JsonNode? Roles() => user.Roles.Count == 1
            ? JsonValue.Create(user.Roles[0])
            : new JsonArray(user.Roles.Select(r => (JsonNode)r).ToArray());

        var access = new JsonObject
        {
            ["iss"] = iss,
            ["aud"] = scopes.Contains("telnotor.api") ? new JsonArray("telnotor.api", iss + "/resources") : iss + "/resources",
            ["client_id"] = grant.ClientId,
            ["sub"] = user.Subject,
            ["auth_time"] = grant.AuthTimeUtc.ToUnixTimeSeconds(),
            ["idp"] = "local",
            ["email"] = user.Email,
            ["name"] = user.Name,
            ["preferred_username"] = user.Email,
            ["sid"] = grant.SessionId,
            ["jti"] = B64.Random(12),
            ["iat"] = now,
            ["nbf"] = now,
            ["exp"] = now + lifetime,
            ["scope"] = string.Join(' ', scopes),
        };
        if (user.TenantId != null) access["tenant_id"] = user.TenantId;
        if (user.Roles.Count > 0) access["role"] = Roles();
        var accessToken = signer.Sign(access, "at+jwt");

        var id = new JsonObject
        {
            ["iss"] = iss,
            ["aud"] = grant.ClientId,
            ["sub"] = user.Subject,
            ["iat"] = now,
            ["nbf"] = now,
            ["exp"] = now + 3600,
            ["auth_time"] = grant.AuthTimeUtc.ToUnixTimeSeconds(),
            ["idp"] = "local",
            ["sid"] = grant.SessionId,
            ["at_hash"] = TokenSigner.HalfHash(accessToken),
        };
        if (nonce != null) id["nonce"] = nonce;
        if (scopes.Contains("profile"))
        {
            id["name"] = user.Name;
            id["preferred_username"] = user.Email;
        }
        if (user.TenantId != null) id["tenant_id"] = user.TenantId;
        if (scopes.Contains("email"))
        {
            id["email"] = user.Email;
            id["email_verified"] = true;
        }
        if (scopes.Contains("roles") && user.Roles.Count > 0) id["role"] = Roles();

        var body = new JsonObject
        {
            ["id_token"] = signer.Sign(id),
            ["access_token"] = accessToken,
            ["expires_in"] = lifetime,
            ["token_type"] = "Bearer",
            ["scope"] = string.Join(' ', scopes),
        };
        if (newRefreshToken && OAuth.Scopes(grant.Scope).Contains("offline_access") && !settings.RefuseOfflineAccess)
        {
            var refresh = B64.Random();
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
