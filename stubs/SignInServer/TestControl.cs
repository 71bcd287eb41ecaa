// Stand-in test control for the sign-in services and the Gmail API stand-in: what a test may switch
// on the service side (refusals, token lifetimes, a clean start). These routes exist only on the
// stand-in; the real services have nothing like them.
using System.Text.Json.Nodes;

namespace SignInServer;

public static class TestControl
{
    /// <summary>
    /// GET/POST /_test/{provider}/settings: {"denySignIn", "refuseOfflineAccess",
    /// "accessTokenLifetimeSeconds", "rotateRefreshTokens"}; a field left out keeps its value, null
    /// goes back to the configured default.
    /// </summary>
    public static void MapSettings(WebApplication app, string provider)
    {
        var store = app.Services.GetRequiredService<StateStore>();

        app.MapGet($"/_test/{provider}/settings", () =>
        {
            lock (store.Gate) return Results.Json(store.SettingsFor(provider));
        });

        app.MapPost($"/_test/{provider}/settings", async (HttpRequest request) =>
        {
            var body = await JsonBody.ReadAsync(request);
            lock (store.Gate)
            {
                var s = store.SettingsFor(provider);
                if (body.ContainsKey("denySignIn")) s.DenySignIn = body.Bool("denySignIn") == true;
                if (body.ContainsKey("refuseOfflineAccess")) s.RefuseOfflineAccess = body.Bool("refuseOfflineAccess") == true;
                if (body.ContainsKey("accessTokenLifetimeSeconds")) s.AccessTokenLifetimeSeconds = body.Int("accessTokenLifetimeSeconds");
                if (body.ContainsKey("rotateRefreshTokens")) s.RotateRefreshTokens = body.Bool("rotateRefreshTokens");
                store.Save();
                return Results.Json(s);
            }
        });
    }

    public static void MapCommon(WebApplication app)
    {
        var store = app.Services.GetRequiredService<StateStore>();

        // Forgets every token, status, mailbox and setting (the signing key stays).
        app.MapPost("/_test/reset", () =>
        {
            lock (store.Gate) store.Reset();
            GoogleEndpoints.ForgetAccessTokens(app.Services);
            return Results.Json(new JsonObject { ["reset"] = true });
        });

        app.MapGet("/_test/state", () =>
        {
            lock (store.Gate)
            {
                var s = store.State;
                return Results.Json(new JsonObject
                {
                    ["refreshTokens"] = new JsonArray(s.RefreshTokens.Values
                        .Select(g => (JsonNode)new JsonObject
                        {
                            ["provider"] = g.Provider, ["clientId"] = g.ClientId, ["email"] = g.User.Email,
                            ["subject"] = g.User.Subject, ["scope"] = g.Scope, ["issued"] = g.IssuedUtc.ToString("O"),
                        }).ToArray()),
                    ["accessStatus"] = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(s.AccessStatus)),
                    ["googleAccounts"] = new JsonArray(s.GoogleRefreshTokens.Values.Select(g => g.Email).Distinct()
                        .Select(e => (JsonNode)e!).ToArray()),
                    ["gmailMailboxes"] = new JsonArray(s.Gmail.Values
                        .Select(m => (JsonNode)new JsonObject { ["email"] = m.Email, ["messages"] = m.Messages.Count }).ToArray()),
                    ["identityUser"] = s.IdentityUser == null ? null : JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(s.IdentityUser)),
                });
            }
        });
    }
}
