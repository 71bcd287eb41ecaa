namespace AlveNix.Core.Models;

/// <summary>
/// A meeting found in a message (an invitation or a meeting link), handed to the calendar so the
/// user can add it as an event. The end may be unknown; the start is set by whoever raises it.
/// </summary>
public class MeetingDetails
{
    public string Title { get; set; } = string.Empty;
    public DateTime? StartTimeUtc { get; set; }
    public DateTime? EndTimeUtc { get; set; }
    public string? Location { get; set; }
    /// <summary>The online meeting's join link, when there is one.</summary>
    public string? MeetingLink { get; set; }
}
