/*
 * Encrypts strings with AES-GCM under a 32-byte key and decrypts them back. The key is copied when
 * the object is built. Protect returns the prefix followed by base64 of nonce, tag and ciphertext,
 * in that order. Unprotect reads that same layout back. It passes unprefixed text through
 * unchanged and returns null when decoding or authentication fails.
 */
using System.Security.Cryptography;
using System.Text;

namespace AlveNix.Core.Security;

/// <summary>
/// AES-256-GCM (authenticated). The key is supplied by the caller and should come from the
/// platform keystore (Android Keystore / iOS Keychain).
/// </summary>
public sealed class AesGcmCredentialProtector : ICredentialProtector
{
    /// <summary>
    /// Marks text this class produced. Protect skips input that already starts with it, and
    /// Unprotect only decrypts input that starts with it.
    /// </summary>
    public const string Prefix = "mx1:";
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly byte[] _key;

    public AesGcmCredentialProtector(byte[] key)
    {
        if (key == null || key.Length != 32)
            throw new ArgumentException("The key must be 32 bytes.", nameof(key));
        // Cloning means a caller who later changes or clears its own array does not alter the key
        // used here.
        _key = (byte[])key.Clone();
    }

    public string Protect(string plainText)
    {
        if (string.IsNullOrWhiteSpace(plainText) || plainText.StartsWith(Prefix, StringComparison.Ordinal))
            return plainText;
        var plain = Encoding.UTF8.GetBytes(plainText);
        // Layout is nonce (12) | tag (16) | ciphertext, with ciphertext the same length as the
        // plaintext. For example, "abc" gives 3 + 28 = 31 bytes, which is 44 base64 characters
        // after the prefix.
        var payload = new byte[NonceSize + TagSize + plain.Length];
        var nonce = payload.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(nonce, plain, payload.AsSpan(NonceSize + TagSize), payload.AsSpan(NonceSize, TagSize));
        return Prefix + Convert.ToBase64String(payload);
    }

    public string? Unprotect(string protectedText)
    {
        if (protectedText is null || !protectedText.StartsWith(Prefix, StringComparison.Ordinal))
            return protectedText;
        try
        {
            var payload = Convert.FromBase64String(protectedText[Prefix.Length..]);
            // Anything shorter cannot hold a nonce and a tag. Returning null here avoids a
            // negative array length on the next line.
            if (payload.Length < NonceSize + TagSize)
                return null;

            // A payload of exactly 28 bytes gives an empty plaintext, so the result is "".
            var plain = new byte[payload.Length - NonceSize - TagSize];
            using var aes = new AesGcm(_key, TagSize);
            aes.Decrypt(
                payload.AsSpan(0, NonceSize),
                payload.AsSpan(NonceSize + TagSize),
                payload.AsSpan(NonceSize, TagSize),
                plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Wrong key or damaged data: report this rather than inventing a password.
            return null;
        }
    }
}
