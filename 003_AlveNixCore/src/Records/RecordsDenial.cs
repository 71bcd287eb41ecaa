using System.Text.Json.Serialization;

namespace AlveNix.Core.Records;

/// <summary>
/// The body of a Records refusal (403): the reason decides what the user is told —
/// upsell, module-disabled, no-workspace-access, group-required.
/// </summary>
public sealed class RecordsDenial
{
    [JsonPropertyName("reason")] public string? Reason { get; set; }
}
