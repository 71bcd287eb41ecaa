// Stand-in for the sign-in services AlveNix talks to and for the Gmail API: one ASP.NET Core host on
// 127.0.0.1 (port 5090 unless --urls or SIGNIN_PORT says otherwise) serving
//   - Telnotor identity (OIDC discovery, authorize, token, userinfo, end-session, JWKS) and the remote
//     access status AccessGuard checks (/access-status/{sub}) — IdentityEndpoints.cs;
//   - Microsoft sign-in under /microsoft — MicrosoftEndpoints.cs;
//   - Google's token server under /google — GoogleEndpoints.cs;
//   - the Gmail API under /gmail/v1 — GmailEndpoints.cs.
// Test-control routes are under /_test. State (signing key, refresh tokens, access status, mailboxes)
// lives in SIGNIN_STATE or SignIn:StateFolder (default: $TMPDIR/alvenix-signin).
using SignInServer;

var builder = WebApplication.CreateBuilder(args);

var port = Environment.GetEnvironmentVariable("SIGNIN_PORT");
if (!args.Any(a => a.StartsWith("--urls", StringComparison.OrdinalIgnoreCase)) && int.TryParse(port, out var p))
    builder.WebHost.UseUrls($"http://127.0.0.1:{p}");

var config = builder.Configuration;
var server = config.GetSection("SignIn").Get<SignInOptions>() ?? new SignInOptions();
if (Environment.GetEnvironmentVariable("SIGNIN_STATE") is { Length: > 0 } stateFolder) server.StateFolder = stateFolder;
if (string.IsNullOrWhiteSpace(server.StateFolder))
    server.StateFolder = Path.Combine(Path.GetTempPath(), "alvenix-signin");

var identity = new IdentityOptions
{
    ClientIds = List(config["Identity:ClientIds"]),
    RedirectUris = List(config["Identity:RedirectUris"]),
    Scopes = List(config["Identity:Scopes"]),
    User = new SignInUser
    {
        Subject = config["TestUser:Subject"] ?? "",
        Email = config["TestUser:Email"] ?? "",
        Name = config["TestUser:Name"] ?? "",
        TenantId = string.IsNullOrWhiteSpace(config["TestUser:TenantId"]) ? null : config["TestUser:TenantId"],
        Roles = List(config["TestUser:Roles"]),
    },
};
if (identity.Scopes.Count == 0) identity.Scopes = List("openid profile email roles offline_access telnotor.api");
if (!Guid.TryParse(identity.User.Subject, out _))
    throw new InvalidOperationException("TestUser:Subject must be a GUID (Core reads the subject as a Guid).");

var microsoft = new MicrosoftOptions { ClientIds = List(config["Microsoft:ClientIds"]) };
if (config["Microsoft:TenantId"] is { Length: > 0 } tid) microsoft.TenantId = tid;
if (config["Microsoft:DefaultEmail"] is { Length: > 0 } msEmail) microsoft.DefaultEmail = msEmail;

var google = config.GetSection("Google").Get<GoogleOptions>() ?? new GoogleOptions();

var store = new StateStore(server.StateFolder);
builder.Services.AddSingleton(server);
builder.Services.AddSingleton(identity);
builder.Services.AddSingleton(microsoft);
builder.Services.AddSingleton(google);
builder.Services.AddSingleton(store);
builder.Services.AddSingleton(new TokenSigner(server.StateFolder));
builder.Services.AddSingleton<AuthCodes>();
builder.Services.AddSingleton<GoogleAccessTokens>();
// Google.Apis gzips request bodies (Content-Encoding: gzip).
builder.Services.AddRequestDecompression();
builder.Services.ConfigureHttpJsonOptions(o =>
    o.SerializerOptions.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull);

var app = builder.Build();
app.UseRequestDecompression();

GoogleEndpoints.EnsureConfiguredAccounts(store, google);

app.MapGet("/", () => Results.Text(
    "AlveNix sign-in stand-in: Telnotor identity (/.well-known/openid-configuration), Microsoft sign-in " +
    "(/microsoft/common/v2.0), Google token server (/google/token), Gmail API (/gmail/v1).\n"));
app.MapGet("/healthz", () => Results.Text("ok\n"));

IdentityEndpoints.Map(app);
MicrosoftEndpoints.Map(app);
GoogleEndpoints.Map(app);
GmailEndpoints.Map(app);
TestControl.MapCommon(app);

app.Logger.LogInformation("Sign-in stand-in state in {Folder}; test user {Email} ({Sub})",
    server.StateFolder, identity.User.Email, identity.User.Subject);
app.Run();

static List<string> List(string? value) =>
    (value ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.Ordinal).ToList();

namespace SignInServer
{
    public sealed class SignInOptions
    {
        /// <summary>The address the services call themselves (issuer); empty: the scheme and host the request came to.</summary>
        public string PublicBaseUrl { get; set; } = "";

        public string StateFolder { get; set; } = "";

        public int AccessTokenLifetimeSeconds { get; set; } = 3600;

        public bool RotateRefreshTokens { get; set; } = true;

        public string BaseUrl(HttpRequest request) =>
            PublicBaseUrl.Length > 0 ? PublicBaseUrl.TrimEnd('/') : $"{request.Scheme}://{request.Host}";
    }
}
