using System;
using AlveNix.Core.Models.Calendar;

namespace AlveNix.Core.Models;

public class CalendarEvent
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Subject { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public bool IsAllDay { get; set; }
    public string? Location { get; set; }
    
    /// <summary>Server id. Set for events from /api/calendar; null for local-only drafts.</summary>
    public long? ServerId { get; set; }
    public string ColorHex { get; set; } = "#1A73E8";

    /// <summary>The booked meeting room, kept so an edit does not drop it; null for none.</summary>
    public Guid? RoomId { get; set; }

    /// <summary>Online meeting link made for the event, kept so an edit does not drop it.</summary>
    public string? MeetingLink { get; set; }

    // ── Meeting / call fields ────────────────────────────────────────────
    /// <summary>"Meeting" = meeting invite, "Call" = call; other values mark leave, holidays, breaks and away time.</summary>
    public string EventType { get; set; } = "Meeting";

    /// <summary>Comma-separated email list of attendees.</summary>
    public string? Attendees { get; set; }

    /// <summary>OrganizerUserId.</summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>iCalendar SEQUENCE number, monotonically increased on each edit so email clients know
    /// which invite version is the most recent (RFC 5546). Starts at 0 on create.</summary>
    public int Sequence { get; set; }

    /// <summary>Per-attendee accepted/declined/pending state from the calendar API.
    /// Empty until the next refresh returns it; surfaced in the event details panel.</summary>
    public List<AttendeeResponseDto> Responses { get; set; } = new();

    /// <summary>True for country/district holidays. Holidays live in HolidayService's own
    /// catalogue and never reach the server, so they must be flagged rather than derived from
    /// <see cref="ServerId"/> (which is null for any locally created draft too).</summary>
    public bool IsHoliday { get; set; }

    /// <summary>Holidays cannot be edited or deleted from the rota.</summary>
    public bool IsReadOnly => IsHoliday;
    
    /// <summary>
    /// Compared with the clock on every read, so an event becomes past with no property change
    /// raised.
    /// </summary>
    public bool IsPast => EndTime < DateTime.Now;
    
    // For grid positioning
    public double TopPosition => StartTime.TimeOfDay.TotalMinutes; // 1 minute = 1 pixel in a default 1-hr = 60px grid, or adjust by scale
    /// <summary>
    /// At least 20, so a zero-length or very short event stays visible and clickable; an end before
    /// the start also gives 20.
    /// </summary>
    public double Height => Math.Max((EndTime - StartTime).TotalMinutes, 20); // min height 20px
    
    public string TimeRange => $"{StartTime:h:mm tt} - {EndTime:h:mm tt}";
    /// <summary>
    /// The location goes on its own line only when it has visible text.
    /// </summary>
    public string DetailLine => string.IsNullOrWhiteSpace(Location) ? TimeRange : TimeRange + "\n" + Location;

    public string EventTypeIcon => EventType switch
    {
        "Call"    => "📞",
        "Meeting" => "👥",
        "Leave"        => "🏖️",
        "CasualLeave"  => "🌴",
        "Holiday"      => "🎉",
        "Break"        => "☕",
        "Away"         => "🔒",
        _              => "📅",
    };
}
