namespace AlveNix.Core.Security.SMime;

/// <summary>
/// Everything the secure-mail settings keep: your own certificates (with their private keys,
/// locked), the certificates of people you can encrypt to, and whether mail is signed by default.
/// Kept on disk by <see cref="SMimeStore"/>.
/// </summary>
public sealed class SMimeData
{
    public bool SignByDefault { get; set; }

    public List<SMimePersonalEntry> Personal { get; set; } = new();

    public List<SMimeContactEntry> Contacts { get; set; } = new();
}
