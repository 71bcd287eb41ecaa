using System.Text.Json.Serialization;

namespace AlveNix.Core.Models;

public class DeadlineReminder
{
    [JsonPropertyName("hasDeadline")]
    public bool HasDeadline { get; set; }

    [JsonPropertyName("action")]
    public string Action { get; set; } = string.Empty;

    [JsonPropertyName("dueDateUtc")]
    public DateTime? DueDateUtc { get; set; }

    [JsonPropertyName("confidence")]
    public float Confidence { get; set; }

    /// <summary>
    /// What the mail is telling the reader. Deadlines are action items and read as
    /// one; a security notice has no date at all and is still worth surfacing.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "Action";

    /// <summary>True when there is a concrete action and deadline to act on.</summary>
    [JsonIgnore]
    public bool IsActionable => HasDeadline && DueDateUtc.HasValue;

    [JsonIgnore]
    public bool IsSecurity => string.Equals(Kind, "Security", StringComparison.OrdinalIgnoreCase);
}
