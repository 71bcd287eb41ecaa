// Stand-in for the company's servers: one ASP.NET Core host on 127.0.0.1 (port 5080 unless --urls or
// STANDIN_PORT says otherwise) that answers every call the AlveNix Core clients make — the Telnotor
// Portal API (registration and billing, Records, me/* settings, support), the calendar and directory
// APIs, the AI/voice gateway and ML engine, and the update feed — from what it was sent; and runs the
// mail rules handed to the server on their mailboxes (RulesRunner).
// Test-control routes under /_test let a test set the paid level and produce the denials.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using StandInServer;

// appsettings.json, seed.json and the key are read from beside the program, wherever it is started from.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });

// The port: --urls wins; otherwise STANDIN_PORT; otherwise appsettings.json ("Urls").
var port = Environment.GetEnvironmentVariable("STANDIN_PORT");
if (!args.Any(a => a.StartsWith("--urls", StringComparison.OrdinalIgnoreCase)) && int.TryParse(port, out var p))
    builder.WebHost.UseUrls($"http://127.0.0.1:{p}");

var options = builder.Configuration.GetSection("StandIn").Get<StandInOptions>() ?? new StandInOptions();
if (Environment.GetEnvironmentVariable("STANDIN_STATE") is { Length: > 0 } stateFolder) options.StateFolder = stateFolder;
if (Environment.GetEnvironmentVariable("STANDIN_UPDATE_KEY") is { Length: > 0 } keyFile) options.UpdateKeyFile = keyFile;
options.SeedFile = Path.IsPathRooted(options.SeedFile) ? options.SeedFile : Path.Combine(AppContext.BaseDirectory, options.SeedFile);
options.SpeechPhrasesFile = Path.IsPathRooted(options.SpeechPhrasesFile) ? options.SpeechPhrasesFile : Path.Combine(AppContext.BaseDirectory, options.SpeechPhrasesFile);

// Records may carry up to 256 MB and large files more: the limits are checked by the routes themselves.
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
builder.Services.Configure<FormOptions>(f =>
{
    f.MultipartBodyLengthLimit = long.MaxValue;
    f.ValueLengthLimit = int.MaxValue;
});
builder.Services.ConfigureHttpJsonOptions(j =>
{
    j.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
});

var store = new Store(options.StateFolder, options.SeedFile);
var updateKey = UpdateFeed.LoadOrCreateKey(options.UpdateKeyFile);
builder.Services.AddSingleton(options);
builder.Services.AddSingleton(store);
builder.Services.AddSingleton(updateKey);
builder.Services.AddHostedService<RulesRunner>();

var app = builder.Build();

// Denials a test asked for come before the normal answer (test-control routes are never denied).
app.Use(async (ctx, next) =>
{
    if (!ctx.Request.Path.StartsWithSegments("/_test") && Faults.Match(store, ctx.Request) is { } fault)
    {
        await Faults.WriteAsync(ctx, fault);
        return;
    }
    await next();
});

app.MapGet("/", () => Results.Text(
    "AlveNix stand-in server: Portal API, Records, calendar, directory, AI/voice gateway, ML engine, support and update feed.\n"));
app.MapGet("/health", () => Results.Json(new { ok = true }));

PortalRoutes.Map(app);
RecordsRoutes.Map(app);
CalendarRoutes.Map(app);
AiRoutes.Map(app);
SupportRoutes.Map(app);
UpdateFeed.Map(app);
TestControlRoutes.Map(app);

app.Logger.LogInformation("Stand-in server state: {Where}", store.Persists ? options.StateFolder : "memory only");
app.Run();

/// <summary>The "StandIn" section of appsettings.json.</summary>
public sealed class StandInOptions
{
    /// <summary>The address links are made with; empty means the address the request came to.</summary>
    public string PublicBaseUrl { get; set; } = "";
    public string StateFolder { get; set; } = "";
    public string SeedFile { get; set; } = "seed.json";
    public string DefaultUser { get; set; } = "tester@alvenix.test";
    /// <summary>The sign-in service's published keys, which a bearer token must be signed with where it is checked.</summary>
    public string SignInJwksUrl { get; set; } = "http://127.0.0.1:5090/.well-known/openid-configuration/jwks";
    public long LargeFileMaxBytes { get; set; } = 2L * 1024 * 1024 * 1024;
    public long RecordMaxBytes { get; set; } = 256L * 1024 * 1024;
    public long SupportAttachmentMaxBytes { get; set; } = 10L * 1024 * 1024;
    public string SpeechPhrasesFile { get; set; } = "speech-phrases.txt";
    public string PocketsphinxModelDir { get; set; } = "/usr/share/pocketsphinx/model/en-us";
    public string UpdateKeyFile { get; set; } = "";
}

namespace StandInServer
{
    /// <summary>Who is calling, read from the bearer token's claims (verified only where <see cref="Http.SignedInAsync"/> is asked).</summary>
    public sealed record Caller(string Email, string Name, string? Sub, string? TenantId);

    public static class Http
    {
        /// <summary>
        /// The caller: the token's email (or the person whose sub it names); without a token, the
        /// configured default user. A caller unknown to the directory is taken as they name themselves.
        /// </summary>
        public static Caller Me(HttpContext ctx)
        {
            var store = ctx.RequestServices.GetRequiredService<Store>();
            var options = ctx.RequestServices.GetRequiredService<StandInOptions>();
            string? email = null, name = null, sub = null, tenant = null;

            var auth = ctx.Request.Headers.Authorization.ToString();
            if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var parts = auth[7..].Trim().Split('.');
                if (parts.Length == 3)
                {
                    try
                    {
                        var payload = parts[1].Replace('-', '+').Replace('_', '/');
                        payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                        using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
                        var root = doc.RootElement;
                        email = Claim(root, "email") ?? Claim(root, "preferred_username");
                        name = Claim(root, "name");
                        sub = Claim(root, "sub");
                        tenant = Claim(root, "tenant_id");
                    }
                    catch (Exception ex) when (ex is FormatException or JsonException) { }
                }
            }

            lock (store.Gate)
            {
                var people = store.State.People;
                var person = (email != null ? people.FirstOrDefault(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase)) : null)
                             ?? (sub != null ? people.FirstOrDefault(x => x.Sub == sub) : null)
                             ?? (email == null && sub == null
                                 ? people.FirstOrDefault(x => x.Email.Equals(options.DefaultUser, StringComparison.OrdinalIgnoreCase))
                                 : null);
                var address = (person?.Email ?? email ?? options.DefaultUser).Trim().ToLowerInvariant();
                return new Caller(address, person?.Name ?? name ?? address, person?.Sub ?? sub, tenant);
            }
        }

        private static readonly HttpClient JwksClient = new();

        /// <summary>
        /// Whether the request's bearer token is signed (RS256) with a key of the sign-in service's JWKS
        /// and has not expired, as the portal checks it. The keys are read on each call, so a sign-in
        /// stand-in started afresh (a new key) is followed.
        /// </summary>
        public static async Task<bool> SignedInAsync(HttpContext ctx)
        {
            var auth = ctx.Request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
            var url = ctx.RequestServices.GetRequiredService<StandInOptions>().SignInJwksUrl;
            var keys = new JsonWebKeySet(await JwksClient.GetStringAsync(url)).GetSigningKeys();
            var result = await new JsonWebTokenHandler().ValidateTokenAsync(auth[7..].Trim(), new TokenValidationParameters
            {
                IssuerSigningKeys = keys,
                ValidAlgorithms = new[] { SecurityAlgorithms.RsaSha256 },
                ValidateIssuer = false,
                ValidateAudience = false,
                ClockSkew = TimeSpan.Zero,
            });
            return result.IsValid;
        }

        private static string? Claim(JsonElement root, string name)
            => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>The base links are made with: the configured public address, else the request's own.</summary>
        public static string BaseUrl(HttpContext ctx)
        {
            var configured = ctx.RequestServices.GetRequiredService<StandInOptions>().PublicBaseUrl;
            return string.IsNullOrWhiteSpace(configured)
                ? $"{ctx.Request.Scheme}://{ctx.Request.Host}"
                : configured.TrimEnd('/');
        }

        public static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);

        /// <summary>A refused AI/voice call: the gateway's 403 with the plan message.</summary>
        public static IResult NotEntitled(string what) =>
            Results.Json(new { error = "not_entitled", message = $"{what} is not part of your plan: TelnoTor is registered and active but unpaid (read-only)." }, statusCode: 403);

        public static bool IsPaid(Store store)
        {
            lock (store.Gate)
            {
                var a = store.State.Access;
                return a.IsRegistered && a.IsActive && a.Level == "Full";
            }
        }

        public static async Task<JsonObject?> ReadObjectAsync(HttpRequest request)
        {
            try
            {
                var node = await JsonNode.ParseAsync(request.Body);
                return node as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static string? Str(JsonObject? o, string name)
            => o?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

        public static bool Bool(JsonObject? o, string name)
            => o?[name] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

        public static Guid? GuidOf(JsonObject? o, string name)
            => Str(o, name) is { } s && Guid.TryParse(s, out var g) ? g : null;

        public static DateTimeOffset? DateOf(JsonObject? o, string name)
            => Str(o, name) is { } s && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;

        /// <summary>A request body read whole, stopping with null past <paramref name="max"/> bytes.</summary>
        public static async Task<byte[]?> ReadBodyAsync(HttpRequest request, long max)
        {
            if (request.ContentLength is { } declared && declared > max) return null;
            using var buffer = new MemoryStream();
            var chunk = new byte[64 * 1024];
            int n;
            while ((n = await request.Body.ReadAsync(chunk)) > 0)
            {
                buffer.Write(chunk, 0, n);
                if (buffer.Length > max) return null;
            }
            return buffer.ToArray();
        }

        public static string Utf8(byte[] bytes) => Encoding.UTF8.GetString(bytes);
    }

    /// <summary>The denials set through /_test/faults.</summary>
    public static class Faults
    {
        public static FaultData? Match(Store store, HttpRequest request)
        {
            lock (store.Gate)
            {
                var path = request.Path.Value ?? "";
                var fault = store.State.Faults.FirstOrDefault(f =>
                    path.StartsWith(f.PathPrefix, StringComparison.OrdinalIgnoreCase)
                    && (f.Method == null || f.Method.Equals(request.Method, StringComparison.OrdinalIgnoreCase)));
                if (fault == null) return null;
                if (fault.Remaining is { } left)
                {
                    if (left <= 1) store.State.Faults.Remove(fault);
                    else fault.Remaining = left - 1;
                    store.Save();
                }
                return fault;
            }
        }

        public static async Task WriteAsync(HttpContext ctx, FaultData fault)
        {
            ctx.Response.StatusCode = fault.Status;
            if (fault.AccessRemoved)
                ctx.Response.Headers.WWWAuthenticate = "Bearer error=\"access_removed\", error_description=\"access to this email was removed\"";
            if (fault.Body != null)
            {
                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsync(fault.Body.ToJsonString());
            }
        }
    }
}
