namespace AlveNix.Core.Security.SMime;

/// <summary>
/// A message's S/MIME status, stated plainly.
///
/// <para>
/// A valid signature on a message copied from someone else looks fine if you only read
/// the address. So this does not report "signed"; it reports who signed, and tells you
/// when that is not the address the message was sent from.
/// </para>
/// </summary>
public sealed class SMimeStatus
{
    public bool WasEncrypted { get; set; }
    public bool CouldNotDecrypt { get; set; }
    public List<SMimeSigner> Signers { get; } = new();

    /// <summary>Whether the banner should be drawn as a warning.</summary>
    public bool IsWarning => CouldNotDecrypt || Signers.Any(s => !s.Valid || !s.Trusted || s.DifferentFromSender);

    public string Text
    {
        get
        {
            // A failed decryption replaces all other text, since no signature could be checked.
            if (CouldNotDecrypt)
                return "🔒 Encrypted — this device has no certificate that can open it. Import yours in Settings → Secure mail.";

            var parts = new List<string>();
            if (WasEncrypted)
                parts.Add("🔒 Encrypted");
            foreach (var s in Signers)
            {
                // The name is shown only when present and different from the address, e.g. "Ann
                // <ann@x>" versus just "ann@x".
                var who = string.IsNullOrWhiteSpace(s.Name) || s.Name == s.Email ? s.Email : $"{s.Name} <{s.Email}>";
                // Checks run from worst to mildest, so each signer gets only its most serious
                // problem.
                if (!s.Valid)
                    parts.Add($"⚠ Signed by {who} — the signature does not match; the mail may have been changed");
                else if (!s.Trusted)
                    parts.Add($"⚠ Signed by {who} — signature valid, but the certificate is not trusted ({s.Problem})");
                else if (s.DifferentFromSender)
                    parts.Add($"⚠ Signed by {who}, not by the address it was sent from");
                else
                    parts.Add($"✔ Signed by {who} — signature verified");
            }
            // An unencrypted, unsigned message gives an empty string.
            return string.Join(" · ", parts);
        }
    }
}

public sealed class SMimeSigner
{
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public bool Valid { get; set; }
    public bool Trusted { get; set; }
    public bool DifferentFromSender { get; set; }
    public string Problem { get; set; } = "";
}
