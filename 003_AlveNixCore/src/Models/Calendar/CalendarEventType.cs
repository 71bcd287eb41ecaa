namespace AlveNix.Core.Models.Calendar;

/// <summary>
/// What this app means by an event type. The server stores ONE number whose meaning belongs to
/// the application, so the members must keep their values across releases or an account synced
/// earlier reads back as the wrong kind.
/// </summary>
public enum CalendarEventType
{
    /// <summary>
    /// Explicit values are the stored wire numbers; appending a new kind is fine, renumbering is
    /// not.
    /// </summary>
    Call = 0,
    Meeting = 1,
    Leave = 2,
    Break = 3,
    Away = 4
}
