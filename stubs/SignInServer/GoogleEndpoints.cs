// Stand-in for Google's OAuth 2.0 token server (https://oauth2.googleapis.com/token, what
// Google.Apis.Auth calls for GmailAuthService): the refresh_token grant that turns a Gmail account's
// refresh token into an access token for the Gmail API stand-in, plus revoke and tokeninfo. Under
// /google. Refresh tokens come from the configuration ("Google:Accounts") or from a test
// (POST /_test/google/accounts); Google has no sign-in page here because the app never opens one.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace SignInServer;

public sealed class GoogleAccountOption
{
    public string Email { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string Scope { get; set; } = "";
}

public sealed class GoogleOptions
{
    /// <summary>The OAuth client the token server knows; empty: any client id is accepted.</summary>
    public string ClientId { get; set; } = "";

    /// <summary>Checked only when set.</summary>
    public string ClientSecret { get; set; } = "";

    /// <summary>Accounts with a refresh token from the start.</summary>
    public List<GoogleAccountOption> Accounts { get; set; } = new();

    /// <summary>A few messages are put in a configured account's new mailbox, as a mailbox that is in use has.</summary>
    public bool SeedMessages { get; set; } = true;
}

/// <summary>Issued Google access tokens; they live only in memory, as a restart makes clients refresh.</summary>
public sealed class GoogleAccessTokens
{
    public sealed record Grant(string Email, string Scope, DateTimeOffset ExpiresUtc, string RefreshToken);

    public ConcurrentDictionary<string, Grant> Tokens { get; } = new();
}

public static class GoogleEndpoints
{
    public const string Provider = "google";

    /// <summary>What AlveNix asks for (GmailAuthService.Scopes).</summary>
    public const string DefaultScope = "https://mail.google.com/ https://www.googleapis.com/auth/gmail.settings.basic";

    public static void ForgetAccessTokens(IServiceProvider services) =>
        services.GetRequiredService<GoogleAccessTokens>().Tokens.Clear();

    /// <summary>Puts the configured accounts' refresh tokens in place (once) and seeds their mailboxes.</summary>
    public static void EnsureConfiguredAccounts(StateStore store, GoogleOptions options)
    {
        lock (store.Gate)
        {
            foreach (var a in options.Accounts.Where(a => a.Email.Length > 0 && a.RefreshToken.Length > 0))
            {
                if (!store.State.GoogleRefreshTokens.ContainsKey(a.RefreshToken))
                    store.State.GoogleRefreshTokens[a.RefreshToken] = new GoogleGrant
                    {
                        Email = a.Email.Trim().ToLowerInvariant(),
                        Scope = string.IsNullOrWhiteSpace(a.Scope) ? DefaultScope : a.Scope.Trim(),
                        IssuedUtc = DateTimeOffset.UtcNow,
                    };
                if (options.SeedMessages && !store.State.Gmail.ContainsKey(a.Email.Trim()))
                    GmailEndpoints.Seed(store, a.Email.Trim().ToLowerInvariant());
            }
            store.Save();
        }
    }

    public static void Map(WebApplication app)
    {
        var options = app.Services.GetRequiredService<GoogleOptions>();
        var server = app.Services.GetRequiredService<SignInOptions>();
        var store = app.Services.GetRequiredService<StateStore>();
        var access = app.Services.GetRequiredService<GoogleAccessTokens>();

        app.MapPost("/google/token", async (HttpContext ctx) =>
        {
            if (!ctx.Request.HasFormContentType)
                return OAuth.TokenError("invalid_request", "Required parameter is missing: grant_type");
            var form = await ctx.Request.ReadFormAsync();
            var (clientId, secret) = OAuth.Client(ctx.Request, form);
            // Any non-empty client id passes when no ClientId is configured, and the secret is
            // compared only when ClientSecret is set; Google's token endpoint rejects a client id
            // it does not know with invalid_client.
            if (string.IsNullOrEmpty(clientId)
                || (options.ClientId.Length > 0 && clientId != options.ClientId))
                return OAuth.TokenError("invalid_client", "The OAuth client was not found.", 401);
            if (options.ClientSecret.Length > 0 && secret != options.ClientSecret)
                return OAuth.TokenError("invalid_client", "Unauthorized", 401);

            // Only the refresh_token grant is answered here, and every other grant type,
            // authorization_code included, gets unsupported_grant_type; Google's token endpoint
            // also accepts authorization_code and other grants.
            if (form["grant_type"] != "refresh_token")
                return OAuth.TokenError("unsupported_grant_type", "Invalid grant_type: " + form["grant_type"]);
            var token = form["refresh_token"].ToString();
            GoogleGrant? grant;
            lock (store.Gate) store.State.GoogleRefreshTokens.TryGetValue(token, out grant);
            if (grant == null)
                return OAuth.TokenError("invalid_grant", "Token has been expired or revoked.");
            if (grant.ClientId != null && grant.ClientId != clientId)
                return OAuth.TokenError("unauthorized_client", "Unauthorized");

            int lifetime;
            lock (store.Gate) lifetime = store.SettingsFor(Provider).AccessTokenLifetimeSeconds ?? 3599;
            var value = "ya29.standin-" + B64.Random(36);
            // Access tokens here are random strings kept in an in-memory table, so
            // ForgetAccessTokens or a restart makes every issued token unknown to tokeninfo,
            // whereas a Google access token stays valid until it expires or is revoked.
            access.Tokens[value] = new GoogleAccessTokens.Grant(grant.Email, grant.Scope, DateTimeOffset.UtcNow.AddSeconds(lifetime), token);
            foreach (var old in access.Tokens.Where(kv => kv.Value.ExpiresUtc < DateTimeOffset.UtcNow.AddHours(-1)).ToList())
                access.Tokens.TryRemove(old.Key, out _);
            return OAuth.NoStore(ctx, new JsonObject
            {
                ["access_token"] = value,
                ["expires_in"] = lifetime,
                ["scope"] = grant.Scope,
                ["token_type"] = "Bearer",
            });
        });

        // https://oauth2.googleapis.com/revoke?token=...: a refresh token or an access token.
        app.MapPost("/google/revoke", async (HttpContext ctx) =>
        {
            string? token = ctx.Request.Query["token"];
            if (string.IsNullOrEmpty(token) && ctx.Request.HasFormContentType)
                token = (await ctx.Request.ReadFormAsync())["token"];
            var found = false;
            if (!string.IsNullOrEmpty(token))
            {
                lock (store.Gate)
                {
                    found = store.State.GoogleRefreshTokens.Remove(token);
                    if (found) store.Save();
                }
                foreach (var kv in access.Tokens.Where(kv => kv.Value.RefreshToken == token).ToList())
                    access.Tokens.TryRemove(kv.Key, out _);
                found |= access.Tokens.TryRemove(token, out _);
            }
            return found
                ? Results.Json(new JsonObject())
                : OAuth.TokenError("invalid_token", "Token expired or revoked");
        });

        app.MapGet("/google/tokeninfo", (string? access_token) =>
        {
            if (access_token == null || !access.Tokens.TryGetValue(access_token, out var g) || g.ExpiresUtc < DateTimeOffset.UtcNow)
                return OAuth.TokenError("invalid_token", "Invalid Value");
            // The reply carries only email, email_verified, scope, expires_in and access_type;
            // Google's tokeninfo also returns fields such as aud, azp, sub and exp, which a caller
            // reading them finds missing in this stub.
            return Results.Json(new JsonObject
            {
                ["email"] = g.Email,
                ["email_verified"] = "true",
                ["scope"] = g.Scope,
                ["expires_in"] = ((int)(g.ExpiresUtc - DateTimeOffset.UtcNow).TotalSeconds).ToString(),
                ["access_type"] = "offline",
            });
        });

        // ---- test control ----------------------------------------------------------------------

        // Gives an account a refresh token: {"email", "refreshToken"?, "scope"?, "clientId"?}.
        app.MapPost("/_test/google/accounts", async (HttpRequest request) =>
        {
            var body = await JsonBody.ReadAsync(request);
            var email = body.Str("email")?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(email) || !email.Contains('@'))
                return Results.Json(new JsonObject { ["error"] = "email is required" }, statusCode: 400);
            var token = body.Str("refreshToken") is { Length: > 0 } given ? given : "1//standin-" + B64.Random(32);
            var grant = new GoogleGrant
            {
                Email = email,
                Scope = body.Str("scope") is { Length: > 0 } scope ? scope : DefaultScope,
                ClientId = body.Str("clientId"),
                IssuedUtc = DateTimeOffset.UtcNow,
            };
            lock (store.Gate)
            {
                store.State.GoogleRefreshTokens[token] = grant;
                if (!store.State.Gmail.ContainsKey(email))
                    store.State.Gmail[email] = new GmailMailbox { Email = email };
                store.Save();
            }
            return Results.Json(new JsonObject { ["email"] = email, ["refreshToken"] = token, ["scope"] = grant.Scope });
        });

        app.MapGet("/_test/google/accounts", () =>
        {
            lock (store.Gate)
                return Results.Json(new JsonArray(store.State.GoogleRefreshTokens
                    .Select(kv => (JsonNode)new JsonObject { ["email"] = kv.Value.Email, ["refreshToken"] = kv.Key, ["scope"] = kv.Value.Scope })
                    .ToArray()));
        });

        // Revokes refresh tokens (and the access tokens made from them): {"refreshToken"} or {"email"}.
        app.MapPost("/_test/google/revoke", async (HttpRequest request) =>
        {
            var body = await JsonBody.ReadAsync(request);
            var token = body.Str("refreshToken");
            var email = body.Str("email");
            int count;
            lock (store.Gate)
            {
                var keys = store.State.GoogleRefreshTokens
                    .Where(kv => kv.Key == token || (email != null && string.Equals(kv.Value.Email, email, StringComparison.OrdinalIgnoreCase)))
                    .Select(kv => kv.Key).ToList();
                foreach (var k in keys) store.State.GoogleRefreshTokens.Remove(k);
                count = keys.Count;
                store.Save();
            }
            foreach (var kv in access.Tokens.Where(kv => kv.Value.RefreshToken == token
                         || (email != null && string.Equals(kv.Value.Email, email, StringComparison.OrdinalIgnoreCase))).ToList())
                access.Tokens.TryRemove(kv.Key, out _);
            return Results.Json(new JsonObject { ["revoked"] = count });
        });

        TestControl.MapSettings(app, Provider);
    }
}
