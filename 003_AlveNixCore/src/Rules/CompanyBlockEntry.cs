using System.Text.Json.Serialization;

namespace AlveNix.Core.Rules;

/// <summary>
/// A block the company's admin set for everyone: a full address or "@domain". Read-only on this
/// device — it comes from TelnoTor and can only be removed there.
/// </summary>
public sealed class CompanyBlockEntry
{
    [JsonPropertyName("value")]
    public string Value { get; set; } = string.Empty;

    /// <summary>The admin's note, shown to people who try to unblock it. May be null.</summary>
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}
