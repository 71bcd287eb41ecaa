namespace AlveNix.Core.Security;

/// <summary>
/// Encrypts single stored fields (a message body in a database row, a certificate file and its
/// pass-phrase in a settings file) with the same device protection as account passwords:
/// <see cref="SecureCredentialHelper"/> (DPAPI on Windows, the platform-key protector elsewhere).
///
/// An encrypted value carries the <see cref="Prefix"/>, so a reader tells it from a plain value
/// written before encryption was used: a plain value reads back as it is.
/// </summary>
public static class FieldCipher
{
    public const string Prefix = "fc1:";

    /// <summary>
    /// The stored form of <paramref name="plainText"/>. An empty value stays empty. Throws when the
    /// device has no usable protection and <see cref="SecureCredentialHelper.RequireProtector"/> is set.
    /// </summary>
    public static string Encrypt(string? plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return string.Empty;
        return Prefix + SecureCredentialHelper.EncryptPassword(plainText);
    }

    /// <summary>
    /// The plain text of a stored value; empty when it is encrypted but can't be decrypted on this
    /// device (another user or machine, a lost key).
    /// </summary>
    public static string Decrypt(string? stored) => Decrypt(stored, out _);

    /// <summary>
    /// As <see cref="Decrypt(string?)"/>; <paramref name="encrypted"/> tells whether the stored value
    /// was in the encrypted form (whether or not it could be decrypted).
    /// </summary>
    public static string Decrypt(string? stored, out bool encrypted)
    {
        encrypted = stored?.StartsWith(Prefix, StringComparison.Ordinal) == true;
        if (string.IsNullOrEmpty(stored)) return string.Empty;
        if (!encrypted) return stored;
        try
        {
            return SecureCredentialHelper.DecryptPassword(stored[Prefix.Length..]) ?? string.Empty;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return string.Empty;
        }
    }
}
