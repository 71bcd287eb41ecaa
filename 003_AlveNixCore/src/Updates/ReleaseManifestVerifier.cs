using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlveNix.Core.Updates;

/// <summary>
/// Checks the update feed, fail-closed: nothing in a manifest is believed unless the exact bytes
/// were signed by a key this build trusts.
///
/// The feed is a signed envelope (JSON):
/// <code>
/// {
///   "keyId":     "&lt;hex SHA-256 of the signing key's SubjectPublicKeyInfo (DER)&gt;",
///   "algorithm": "ES256",
///   "manifest":  "&lt;base64 of the manifest's UTF-8 JSON bytes&gt;",
///   "signature": "&lt;base64 ECDSA P-256 / SHA-256 signature over exactly those bytes&gt;"
/// }
/// </code>
/// The signature may be in IEEE P1363 form (r||s, 64 bytes, what .NET writes) or DER (what
/// OpenSSL writes). The manifest inside is <see cref="ReleaseManifest"/> in camelCase JSON. Signing
/// the bytes, not a re-serialised object, means no canonical form has to agree between the
/// signer and this check.
/// </summary>
public static class ReleaseManifestVerifier
{
    public const string Algorithm = "ES256";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Verifies <paramref name="envelopeJson"/> against <paramref name="trustedKeys"/> (each a
    /// base64 SubjectPublicKeyInfo or a PEM "PUBLIC KEY"). A key that can't be read is skipped, so
    /// one bad setting does not make the feed trusted or untrusted by accident.
    /// </summary>
    public static ManifestVerification Verify(string envelopeJson, IEnumerable<string>? trustedKeys)
    {
        string keyId, algorithm;
        byte[] payload, signature;
        try
        {
            using var doc = JsonDocument.Parse(envelopeJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Fail(ManifestStatus.Malformed, "not a signed manifest");

            keyId = Text(root, "keyId") ?? "";
            algorithm = Text(root, "algorithm") ?? "";
            var manifest = Text(root, "manifest");
            var sig = Text(root, "signature");
            if (keyId.Length == 0 || manifest is null || sig is null)
                return Fail(ManifestStatus.Malformed, "keyId, manifest or signature missing");
            if (!string.Equals(algorithm, Algorithm, StringComparison.Ordinal))
                return Fail(ManifestStatus.Malformed, "unsupported algorithm '" + algorithm + "'");

            payload = Convert.FromBase64String(manifest);
            signature = Convert.FromBase64String(sig);
        }
        catch (JsonException)
        {
            return Fail(ManifestStatus.Malformed, "not JSON");
        }
        catch (FormatException)
        {
            return Fail(ManifestStatus.Malformed, "manifest or signature is not base64");
        }

        // The key is picked by its id, so a manifest signed by a key we rotated away from (or
        // never had) says so instead of failing as a bad signature.
        byte[]? spki = null;
        foreach (var candidate in trustedKeys ?? Array.Empty<string>())
        {
            var der = ReadPublicKey(candidate);
            if (der != null && string.Equals(KeyIdOf(der), keyId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                spki = der;
                break;
            }
        }
        if (spki is null)
            return Fail(ManifestStatus.UnknownKey, "signed by key " + Short(keyId));

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            if (ecdsa.KeySize != 256)
                return Fail(ManifestStatus.UnknownKey, "trusted key " + Short(keyId) + " is not P-256");

            var format = signature.Length == 64
                ? DSASignatureFormat.IeeeP1363FixedFieldConcatenation
                : DSASignatureFormat.Rfc3279DerSequence;
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, format))
                return Fail(ManifestStatus.BadSignature, "signature does not match");
        }
        catch (CryptographicException)
        {
            return Fail(ManifestStatus.BadSignature, "signature could not be checked");
        }

        // Only now, with the bytes known to be the publisher's, is their content read.
        ReleaseManifest? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<ReleaseManifest>(Encoding.UTF8.GetString(payload), Json);
        }
        catch (JsonException)
        {
            return Fail(ManifestStatus.Malformed, "signed manifest is not valid JSON");
        }
        if (parsed?.Releases is null)
            return Fail(ManifestStatus.Malformed, "signed manifest has no releases");
        if (parsed.Releases.Any(r => r is null))
            return Fail(ManifestStatus.Malformed, "signed manifest has an empty release");

        return new ManifestVerification(ManifestStatus.Valid, parsed, "signed by " + Short(keyId));
    }

    /// <summary>
    /// Whether an entry can be offered at all: not superseded, a version that parses, an absolute
    /// http(s) installer URL, a full SHA-256 and a size. Anything less could not be downloaded and
    /// verified, so it is never offered.
    /// </summary>
    public static bool IsUsable(ReleaseEntry entry) =>
        entry is not null
        && !entry.Superseded
        && !string.IsNullOrWhiteSpace(entry.Product)
        && !string.IsNullOrWhiteSpace(entry.Platform)
        && ReleaseVersion.TryParse(entry.Version, out _)
        && Uri.TryCreate(entry.Url, UriKind.Absolute, out var url)
        && (url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp)
        && IsSha256Hex(entry.Sha256)
        && entry.Size > 0;

    /// <summary>Hex SHA-256 digests equal, case-insensitively, compared in fixed time.</summary>
    public static bool HashMatches(string? actual, string? expected)
    {
        if (!IsSha256Hex(actual) || !IsSha256Hex(expected)) return false;
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(actual!.ToLowerInvariant()),
            Encoding.ASCII.GetBytes(expected!.ToLowerInvariant()));
    }

    /// <summary>Lower-case hex SHA-256 of the rest of <paramref name="stream"/>.</summary>
    public static async Task<string> Sha256HexAsync(Stream stream, CancellationToken ct = default)
    {
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>The id a key is named by in the envelope: lower-case hex SHA-256 of its SubjectPublicKeyInfo.</summary>
    public static string KeyIdOf(byte[] subjectPublicKeyInfo) =>
        Convert.ToHexStringLower(SHA256.HashData(subjectPublicKeyInfo));

    /// <summary>A base64 SubjectPublicKeyInfo or a PEM "PUBLIC KEY", as DER; null when neither.</summary>
    public static byte[]? ReadPublicKey(string? text)
    {
        var s = text?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        try
        {
            if (s.Contains("-----BEGIN", StringComparison.Ordinal))
            {
                var pem = PemEncoding.Find(s);
                if (s[pem.Label] != "PUBLIC KEY") return null;
                return Convert.FromBase64String(s[pem.Base64Data]);
            }
            return Convert.FromBase64String(s);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return null;
        }
    }

    private static bool IsSha256Hex(string? s) =>
        s is { Length: 64 } && s.All(char.IsAsciiHexDigit);

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static string Short(string keyId) => keyId.Length > 16 ? keyId[..16] : keyId;

    private static ManifestVerification Fail(ManifestStatus status, string detail) => new(status, null, detail);
}

/// <summary>The verifier's answer: the manifest only when <see cref="Status"/> is <see cref="ManifestStatus.Valid"/>.</summary>
public sealed record ManifestVerification(ManifestStatus Status, ReleaseManifest? Manifest, string Detail)
{
    public bool IsValid => Status == ManifestStatus.Valid && Manifest is not null;
}
