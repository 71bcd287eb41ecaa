namespace AlveNix.Core.Models;

public class CalendarDay
{
    public DateTime Date { get; set; }
    public bool IsCurrentMonth { get; set; }
    /// <summary>
    /// Compared with the current day on each read, so a value can change after midnight without
    /// Date changing.
    /// </summary>
    public bool IsToday => Date.Date == DateTime.Today;
    public bool IsPast => Date.Date < DateTime.Today;

    /// <summary>Public holiday name, if this date is one. Set by the calendar page.</summary>
    public string? HolidayName { get; set; }
    public bool IsHoliday => !string.IsNullOrEmpty(HolidayName);

    /// <summary>True if there is anything in this day for the small "has events" marker.</summary>
    public bool HasAnyEvents => Events.Count > 0 || AllDayEvents.Count > 0;

    public System.Collections.ObjectModel.ObservableCollection<CalendarEvent> Events { get; set; } = new();
    public System.Collections.ObjectModel.ObservableCollection<CalendarEvent> AllDayEvents { get; set; } = new();
}
