using System.Text.Json.Serialization;

namespace AlveNix.Core.Security.SMime;

/// <summary>
/// Someone else's certificate for one address — what mail to them is encrypted with. A certificate
/// naming several addresses has one entry per address.
/// </summary>
public sealed class SMimeContactEntry
{
    /// <summary>The address, lower-case.</summary>
    public string Email { get; set; } = "";

    public string? Name { get; set; }

    /// <summary>Expiry, UTC.</summary>
    public DateTime NotAfter { get; set; }

    public string Thumbprint { get; set; } = "";

    /// <summary>The certificate itself (DER), base64.</summary>
    public string Der { get; set; } = "";

    [JsonIgnore]
    public bool IsExpired => NotAfter <= DateTime.UtcNow;

    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Email : $"{Name} <{Email}>";

    [JsonIgnore]
    public string Detail => IsExpired ? $"{Email} · expired {NotAfter:d MMM yyyy}" : $"{Email} · valid until {NotAfter:d MMM yyyy}";
}
