namespace AlveNix.Core.Security;

/// <summary>
/// Protects secrets that must live on disk — the admin API key, the network password, device
/// database keys — and any session token persisted by the desktop app.
///
/// The whole point of this seam: every platform provider reads its own key source, so nothing
/// above this interface knows (or needs to know) which platform protection mechanism is in use.
/// A new platform supplies a provider; it never asks for a new caller.
/// </summary>
public interface ICredentialProtector
{
    /// <summary>
    /// Returns the input unchanged when it is null, an all-whitespace string, or AN
    /// ALREADY-PROTECTED VALUE — so an idempotent settings save never nests protection and a
    /// plaintext migration value passes straight through.
    /// Throws <see cref="CredentialProtectionException"/> on a genuine provider failure.
    /// </summary>
    string? Protect(string? plainText);

    /// <summary>
    /// Returns the input unchanged when it is null/whitespace or is not an
    /// already-protected value (legacy plaintext migrates in place).
    /// Throws <see cref="CredentialProtectionException"/> when a protected value cannot be
    /// unwrapped (different Windows profile or machine, backup restore) — never returns
    /// ciphertext, and never substitutes an empty string for the secret.
    /// </summary>
    string? Unprotect(string? protectedText);
}
