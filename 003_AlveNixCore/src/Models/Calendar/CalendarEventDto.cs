using System.Text.Json.Serialization;

namespace AlveNix.Core.Models.Calendar;

/// <summary>
/// One event as the calendar API sends and takes it (<c>/api/calendar/events</c>). Times travel in
/// UTC; the calendar page turns them into local <see cref="CalendarEvent"/> rows.
/// </summary>
public class CalendarEventDto
{
    /// <summary>Server id; 0 on an event that has not been created yet.</summary>
    [JsonPropertyName("id")] public long Id { get; set; }

    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("location")] public string? Location { get; set; }

    [JsonPropertyName("startTimeUtc")] public DateTime StartTimeUtc { get; set; }
    [JsonPropertyName("endTimeUtc")] public DateTime EndTimeUtc { get; set; }
    [JsonPropertyName("isAllDay")] public bool IsAllDay { get; set; }

    /// <summary>
    /// Travels as its number: the server stores the number and the meaning belongs to this app
    /// (see <see cref="CalendarEventType"/>).
    /// </summary>
    [JsonPropertyName("eventType")] public CalendarEventType EventType { get; set; } = CalendarEventType.Meeting;

    [JsonPropertyName("colorHex")] public string? ColorHex { get; set; }

    /// <summary>Attendee addresses, one per entry.</summary>
    [JsonPropertyName("attendees")] public List<string> Attendees { get; set; } = new();

    /// <summary>The organiser's user id (the <c>sub</c> of whoever created the event).</summary>
    [JsonPropertyName("organizerUserId")] public string? OrganizerUserId { get; set; }
    [JsonPropertyName("organizerEmail")] public string? OrganizerEmail { get; set; }

    /// <summary>The booked meeting room, or null for none.</summary>
    [JsonPropertyName("roomId")] public Guid? RoomId { get; set; }

    /// <summary>Online meeting link, when one was made for the event.</summary>
    [JsonPropertyName("meetingLink")] public string? MeetingLink { get; set; }

    /// <summary>iCalendar SEQUENCE of the last invite sent for this event.</summary>
    [JsonPropertyName("sequence")] public int Sequence { get; set; }

    /// <summary>Each attendee's answer so far; empty when nobody has answered.</summary>
    [JsonPropertyName("responses")] public List<AttendeeResponseDto> Responses { get; set; } = new();
}
