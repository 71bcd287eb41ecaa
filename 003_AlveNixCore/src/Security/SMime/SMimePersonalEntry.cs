using System.Text.Json.Serialization;

namespace AlveNix.Core.Security.SMime;

/// <summary>
/// One of your own certificates: the .pfx and its pass-phrase, both locked with
/// <see cref="FieldCipher"/>, and what is shown about it.
/// </summary>
public sealed class SMimePersonalEntry
{
    public string Thumbprint { get; set; } = "";

    /// <summary>The certificate holder's name.</summary>
    public string Name { get; set; } = "";

    /// <summary>The authority that issued it.</summary>
    public string Issuer { get; set; } = "";

    /// <summary>The addresses it may sign for, lower-case.</summary>
    public List<string> Emails { get; set; } = new();

    /// <summary>Expiry, UTC.</summary>
    public DateTime NotAfter { get; set; }

    /// <summary>The .pfx as base64, encrypted.</summary>
    public string ProtectedPfx { get; set; } = "";

    /// <summary>The .pfx pass-phrase, encrypted.</summary>
    public string ProtectedPassword { get; set; } = "";

    /// <summary>The first address, the one the entry is listed by.</summary>
    [JsonIgnore]
    public string Email => Emails.FirstOrDefault() ?? "";

    [JsonIgnore]
    public bool IsExpired => NotAfter <= DateTime.UtcNow;

    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Email : $"{Name} <{Email}>";

    /// <summary>"a@x, b@x · issued by X · valid until 3 Mar 2027".</summary>
    [JsonIgnore]
    public string Detail =>
        string.Join(", ", Emails)
        + (string.IsNullOrWhiteSpace(Issuer) ? "" : " · issued by " + Issuer)
        + (IsExpired ? $" · expired {NotAfter:d MMM yyyy}" : $" · valid until {NotAfter:d MMM yyyy}");
}
