// Stand-in for the OAuth 2.0 machinery the sign-in services share (Telnotor identity, Microsoft
// sign-in): authorization codes bound to client, redirect URI and PKCE challenge; loopback redirect
// URIs as registered for native apps; the error answers of RFC 6749.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SignInServer;

/// <summary>One authorization code, good once for a short while.</summary>
public sealed record AuthCode(
    string Provider,
    string ClientId,
    string RedirectUri,
    string? CodeChallenge,
    string? CodeChallengeMethod,
    string? Nonce,
    string Scope,
    SignInUser User,
    DateTimeOffset AuthTimeUtc,
    string SessionId,
    DateTimeOffset ExpiresUtc);

public sealed class AuthCodes
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
    private readonly ConcurrentDictionary<string, AuthCode> _codes = new();

    public AuthCode Create(string provider, string clientId, string redirectUri, string? challenge,
        string? method, string? nonce, string scope, SignInUser user, string sessionId) =>
        new(provider, clientId, redirectUri, challenge, method, nonce, scope, user, DateTimeOffset.UtcNow,
            sessionId, DateTimeOffset.UtcNow + Lifetime);

    public string Issue(AuthCode code)
    {
        // Expired codes nobody redeemed are dropped as new ones are made.
        foreach (var old in _codes.Where(kv => kv.Value.ExpiresUtc < DateTimeOffset.UtcNow).ToList())
            _codes.TryRemove(old.Key, out _);
        var value = B64.Random();
        _codes[value] = code;
        return value;
    }

    /// <summary>The code's grant, removed so it cannot be redeemed twice; null when unknown or expired.</summary>
    public AuthCode? Take(string? code)
    {
        if (string.IsNullOrEmpty(code) || !_codes.TryRemove(code, out var grant)) return null;
        return grant.ExpiresUtc < DateTimeOffset.UtcNow ? null : grant;
    }
}

public static class OAuth
{
    /// <summary>
    /// Native apps register a loopback redirect (RFC 8252 7.3): any port and path on 127.0.0.1,
    /// [::1] or localhost over http. Anything else must be registered exactly.
    /// </summary>
    public static bool IsAllowedRedirect(string? uri, IEnumerable<string> registered)
    {
        if (string.IsNullOrWhiteSpace(uri) || !Uri.TryCreate(uri, UriKind.Absolute, out var u)) return false;
        if (!string.IsNullOrEmpty(u.Fragment)) return false;
        if (registered.Contains(uri, StringComparer.Ordinal)) return true;
        return u.Scheme == Uri.UriSchemeHttp
               && (u.IsLoopback || string.Equals(u.Host, "localhost", StringComparison.OrdinalIgnoreCase));
    }

    public static string AppendQuery(string uri, params (string Name, string? Value)[] values)
    {
        var sb = new StringBuilder(uri);
        var first = !uri.Contains('?');
        foreach (var (name, value) in values)
        {
            if (value == null) continue;
            sb.Append(first ? '?' : '&').Append(Uri.EscapeDataString(name)).Append('=')
              .Append(Uri.EscapeDataString(value));
            first = false;
        }
        return sb.ToString();
    }

    /// <summary>An authorize error sent back to the client's redirect URI.</summary>
    public static IResult RedirectError(string redirectUri, string error, string description, string? state) =>
        Results.Redirect(AppendQuery(redirectUri, ("error", error), ("error_description", description), ("state", state)));

    /// <summary>A token endpoint error (RFC 6749 5.2).</summary>
    public static IResult TokenError(string error, string description, int status = 400, JsonObject? extra = null)
    {
        var body = new JsonObject { ["error"] = error, ["error_description"] = description };
        if (extra != null)
            foreach (var (k, v) in extra) body[k] = v?.DeepClone();
        return Results.Json(body, statusCode: status);
    }

    /// <summary>RFC 7636: S256 compares BASE64URL(SHA256(verifier)); plain compares the values.</summary>
    public static bool PkceHolds(string? challenge, string? method, string? verifier)
    {
        if (string.IsNullOrEmpty(challenge)) return string.IsNullOrEmpty(verifier);
        if (string.IsNullOrEmpty(verifier) || verifier.Length < 43 || verifier.Length > 128) return false;
        var computed = string.Equals(method, "S256", StringComparison.Ordinal)
            ? B64.Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
            : verifier;
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(computed), Encoding.ASCII.GetBytes(challenge));
    }

    /// <summary>The client id and secret from HTTP Basic or the form body.</summary>
    public static (string? Id, string? Secret) Client(HttpRequest request, IFormCollection form)
    {
        var auth = request.Headers.Authorization.ToString();
        if (auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..].Trim()));
                var cut = pair.IndexOf(':');
                if (cut > 0)
                    return (Uri.UnescapeDataString(pair[..cut]), Uri.UnescapeDataString(pair[(cut + 1)..]));
            }
            catch (FormatException) { }
        }
        return (Nullable(form["client_id"]), Nullable(form["client_secret"]));
    }

    public static string? Nullable(Microsoft.Extensions.Primitives.StringValues v) =>
        string.IsNullOrEmpty(v.ToString()) ? null : v.ToString();

    /// <summary>Query for GET, form for POST (authorize and end-session accept both).</summary>
    public static async Task<Dictionary<string, string>> ParametersAsync(HttpRequest request)
    {
        var result = request.Query.ToDictionary(kv => kv.Key, kv => kv.Value.ToString());
        if (HttpMethods.IsPost(request.Method) && request.HasFormContentType)
            foreach (var kv in await request.ReadFormAsync())
                result[kv.Key] = kv.Value.ToString();
        return result;
    }

    /// <summary>The bearer token of a request: the Authorization header or an access_token form field.</summary>
    public static async Task<string?> BearerAsync(HttpRequest request)
    {
        var auth = request.Headers.Authorization.ToString();
        if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return auth[7..].Trim();
        if (HttpMethods.IsPost(request.Method) && request.HasFormContentType)
            return Nullable((await request.ReadFormAsync())["access_token"]);
        return null;
    }

    /// <summary>A plain page for what a person would see in the browser.</summary>
    public static IResult Page(string title, string text, int status = 200) =>
        Results.Content(
            $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head>" +
            $"<body><h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(text)}</p></body></html>",
            "text/html; charset=utf-8", Encoding.UTF8, status);

    public static IResult NoStore(HttpContext ctx, JsonObject body)
    {
        ctx.Response.Headers.CacheControl = "no-store";
        ctx.Response.Headers.Pragma = "no-cache";
        return Results.Json(body);
    }

    public static List<string> Scopes(string? scope) =>
        (scope ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.Ordinal).ToList();

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
