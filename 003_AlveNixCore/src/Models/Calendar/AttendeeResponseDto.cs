using System.Text.Json.Serialization;

namespace AlveNix.Core.Models.Calendar;

/// <summary>
/// One attendee's answer to an event, as the calendar API reports it.
/// </summary>
public class AttendeeResponseDto
{
    [JsonPropertyName("email")] public string Email { get; set; } = string.Empty;

    /// <summary>Accepted, Tentative, Declined or NeedsAction (see <see cref="RecordResponseRequest"/>).</summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "NeedsAction";

    [JsonPropertyName("comment")] public string? Comment { get; set; }

    /// <summary>Where the answer came from: "Email" (answered here) or "ImportedReply".</summary>
    [JsonPropertyName("source")] public string? Source { get; set; }

    [JsonPropertyName("respondedAt")] public DateTimeOffset? RespondedAt { get; set; }
}
