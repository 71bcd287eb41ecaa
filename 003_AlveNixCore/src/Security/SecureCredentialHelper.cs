using System.Security.Cryptography;
using System.Text;

namespace AlveNix.Core.Security;

/// <summary>
/// Encrypts and decrypts account secrets.
///
/// • Windows: DPAPI (<see cref="ProtectedData"/>).
/// • Any other OS: AES-256-GCM with a key you provide via <see cref="Protector"/>
///   (e.g. an Android Keystore / iOS Keychain wrapped key). A protected value cannot be
///   decrypted until a protector is configured; <see cref="DecryptPassword"/> then returns <c>null</c>.
/// </summary>
public static class SecureCredentialHelper
{
    /// <summary>
    /// The protector used for secrets on non-Windows systems.
    /// </summary>
    public static ICredentialProtector? Protector { get; set; }

    /// <summary>
    /// When <c>true</c>, <see cref="EncryptPassword"/> refuses to store a secret without a real
    /// protector, so an error is raised on the save path.
    /// </summary>
    public static bool RequireProtector { get; set; }

    /// <summary>
    /// Encrypts a plain-text password for persistence.
    ///
    /// • Windows: DPAPI.
    /// • Elsewhere: AES-GCM via <see cref="Protector"/>, or base64 if no protector is available
    ///   and <see cref="RequireProtector"/> is off. Base64 is NOT encryption.
    /// </summary>
    public static string EncryptPassword(string? plainTextPassword)
    {
        // Null and empty pass through unchanged, so "no password" stays distinguishable from a
        // stored secret.
        if (string.IsNullOrEmpty(plainTextPassword))
            return plainTextPassword!;

        if (OperatingSystem.IsWindows())
        {
            var bytes = Encoding.UTF8.GetBytes(plainTextPassword);
            // CurrentUser scope: only the same Windows user can decrypt, so a copied store on
            // another account reads as null.
            var encrypted = ProtectedData.Protect(bytes, optionalEntropy: null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        // A protector takes precedence over the base64 fallback, so new saves elsewhere are always
        // prefixed values.
        if (Protector != null)
            return Protector.Protect(plainTextPassword);

        // No protector: refuse rather than quietly store a secret that is not encrypted.
        if (RequireProtector)
            throw new InvalidOperationException(
                "This device's secure storage is unavailable, so the password was not saved.");

        // Base64 is not encryption; kept for compatibility when no protector exists.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainTextPassword));
    }

    /// <summary>
    /// Whether a stored value is in the AES-GCM protected format.
    /// </summary>
    public static bool IsProtected(string? stored) =>
        stored?.StartsWith(AesGcmCredentialProtector.Prefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// Re-saves a value that uses the old base64 format under <see cref="Protector"/>.
    ///
    /// <para>
    /// Windows stores base64-DPAPI, which is left alone. Elsewhere, once a protector is
    /// available, base64 values are upgraded here. Anything that cannot be upgraded is
    /// returned unchanged.
    /// </para>
    /// </summary>
    /// <param name="stored">Existing stored value.</param>
    /// <param name="upgraded">The safer rewrite, or the original text.</param>
    public static bool TryUpgradeLegacy(string? stored, out string upgraded)
    {
        upgraded = stored!;
        // Windows values are DPAPI and never upgraded; without a protector there is nothing to
        // upgrade to.
        if (OperatingSystem.IsWindows() || Protector == null)
            return false;

        var result = UpgradeLegacy(stored, Protector);
        if (result == null)
            return false;

        upgraded = result;
        return true;
    }

    /// <summary>
    /// The testable core of <see cref="TryUpgradeLegacy"/>: <c>null</c> when there is nothing
    /// to upgrade (already protected, empty, or not decodable as the old format),
    /// otherwise the re-protected value.
    /// </summary>
    public static string? UpgradeLegacy(string? stored, ICredentialProtector protector)
    {
        // Already-prefixed values are skipped, so running the upgrade repeatedly never wraps a
        // value twice.
        if (string.IsNullOrEmpty(stored) || IsProtected(stored))
            return null;

        try
        {
            // A legacy value is base64 of the UTF-8 password, so decoding it recovers the plain
            // password.
            var plain = Encoding.UTF8.GetString(Convert.FromBase64String(stored));
            return protector.Protect(plain);
        }
        catch (FormatException)
        {
            // Not ours to upgrade; leave it for DecryptPassword to treat as unreadable.
            return null;
        }
    }

    /// <summary>
    /// Decrypts a stored password. <c>null</c> means "undecryptable" (wrong machine / damaged /
    /// wrong key / value stored in a different format) — never coerce to an empty string.
    /// </summary>
    public static string? DecryptPassword(string? encryptedBase64)
    {
        if (string.IsNullOrEmpty(encryptedBase64))
            return encryptedBase64;

        // Only non-Windows checks the prefix; on Windows everything is treated as DPAPI base64.
        if (!OperatingSystem.IsWindows() && encryptedBase64.StartsWith(AesGcmCredentialProtector.Prefix, StringComparison.Ordinal))
        {
            // No protector configured means a prefixed value stays unreadable and yields null.
            return Protector?.Unprotect(encryptedBase64);
        }

        try
        {
            var encrypted = Convert.FromBase64String(encryptedBase64);
            if (OperatingSystem.IsWindows())
            {
                var decrypted = ProtectedData.Unprotect(encrypted, optionalEntropy: null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(decrypted);
            }

            // Not AES-GCM: a legacy base64 value.
            return Encoding.UTF8.GetString(encrypted);
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
