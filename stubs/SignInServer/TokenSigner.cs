// Stand-in for the signing keys of the sign-in services (Telnotor identity and Microsoft sign-in):
// one RSA key kept in the state folder, published as a JWKS, with which RS256 JWTs are made and
// checked.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SignInServer;

public sealed class TokenSigner
{
    private readonly RSA _rsa;

    public TokenSigner(string stateFolder)
    {
        Directory.CreateDirectory(stateFolder);
        var file = Path.Combine(stateFolder, "signing-key.pem");
        _rsa = RSA.Create();
        if (File.Exists(file))
        {
            _rsa.ImportFromPem(File.ReadAllText(file));
        }
        else
        {
            _rsa.KeySize = 2048;
            File.WriteAllText(file, _rsa.ExportRSAPrivateKeyPem());
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        var p = _rsa.ExportParameters(false);
        KeyId = B64.Url(SHA256.HashData(p.Modulus!))[..16];
    }

    public string KeyId { get; }

    /// <summary>The public key as a JSON Web Key Set.</summary>
    public JsonObject Jwks()
    {
        var p = _rsa.ExportParameters(false);
        return new JsonObject
        {
            ["keys"] = new JsonArray(new JsonObject
            {
                ["kty"] = "RSA",
                ["use"] = "sig",
                ["kid"] = KeyId,
                ["alg"] = "RS256",
                ["n"] = B64.Url(p.Modulus!),
                ["e"] = B64.Url(p.Exponent!),
            }),
        };
    }

    /// <summary>A signed RS256 JWT carrying <paramref name="claims"/>.</summary>
    public string Sign(JsonObject claims, string type = "JWT")
    {
        var header = new JsonObject { ["alg"] = "RS256", ["kid"] = KeyId, ["typ"] = type };
        var signingInput = B64.Url(Encoding.UTF8.GetBytes(header.ToJsonString())) + "." +
                           B64.Url(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        var signature = _rsa.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        return signingInput + "." + B64.Url(signature);
    }

    /// <summary>
    /// The claims of a JWT this server signed, or null when the signature does not hold or (unless
    /// <paramref name="allowExpired"/>) the token has run out.
    /// </summary>
    public JsonObject? Read(string? jwt, bool allowExpired = false)
    {
        if (string.IsNullOrWhiteSpace(jwt)) return null;
        var parts = jwt.Trim().Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var header = JsonNode.Parse(B64.FromUrl(parts[0])) as JsonObject;
            if (header?["alg"]?.GetValue<string>() != "RS256") return null;
            var ok = _rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), B64.FromUrl(parts[2]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!ok) return null;
            var claims = JsonNode.Parse(B64.FromUrl(parts[1])) as JsonObject;
            if (claims == null) return null;
            if (!allowExpired && claims["exp"] is JsonValue exp
                && exp.GetValue<long>() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return null;
            return claims;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException
                                       or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>at_hash / c_hash: the left half of the SHA-256 of the value, base64url.</summary>
    public static string HalfHash(string value)
    {
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(value));
        return B64.Url(hash[..(hash.Length / 2)]);
    }
}

public static class B64
{
    public static string Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromUrl(string text)
    {
        var s = text.Trim().Replace('-', '+').Replace('_', '/');
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    /// <summary>A random opaque value (codes, refresh tokens) of <paramref name="bytes"/> bytes.</summary>
    public static string Random(int bytes = 32) => Url(RandomNumberGenerator.GetBytes(bytes));
}
