using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Helper;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Models.Calendar;
using AlveNix.Core.Services;
using RelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;

namespace AlveNix.Core.ViewModels;

/// <summary>
/// The calendar page: one month as a six-week grid, the events of the signed-in user from the
/// company calendar, and the public holidays.
///
/// The editor itself is opened by the owner through <see cref="OpenEventEditorAction"/> and
/// <see cref="OpenEventEditorForEditAction"/>, because it needs the owner's mail account and
/// services; what the editor saved comes back through <see cref="AddEventToCalendar"/>,
/// <see cref="UpdateEventInCalendar"/> and <see cref="RemoveEventFromCalendar"/>.
/// </summary>
public class CalendarViewModel : ViewModelBase
{
    private readonly CalendarApiService _calendarApi;
    private readonly IdentitySession _identity;
    private readonly IDialogService _dialogService;
    private readonly IDispatcherService _dispatcher;
    private readonly ILoggerService _logger;

    /// <summary>Every event of the loaded range, holidays excluded.</summary>
    private readonly List<CalendarEvent> _events = new();

    /// <summary>Set by the owner: open the editor for a new event on this day.</summary>
    public Action<DateTime>? OpenEventEditorAction { get; set; }

    /// <summary>Set by the owner: open the editor for this event.</summary>
    public Action<CalendarEvent>? OpenEventEditorForEditAction { get; set; }

    /// <summary>Set by the owner: runs after the calendar deleted an event (the cancellation mail).</summary>
    public Func<CalendarEvent, Task>? AfterServerDelete { get; set; }

    public CalendarViewModel(
        CalendarApiService calendarApi,
        IdentitySession identity,
        IDialogService dialogService,
        IDispatcherService dispatcher,
        ILoggerService logger)
    {
        _calendarApi = calendarApi;
        _identity = identity;
        _dialogService = dialogService;
        _dispatcher = dispatcher;
        _logger = logger;

        _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _selectedDate = DateTime.Today;

        PreviousMonthCommand = new RelayCommand(() => ShowMonth(_month.AddMonths(-1)));
        NextMonthCommand = new RelayCommand(() => ShowMonth(_month.AddMonths(1)));
        TodayCommand = new RelayCommand(() => { SelectedDate = DateTime.Today; ShowMonth(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)); });
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
        SelectDayCommand = new RelayCommand<CalendarDay>(d => { if (d != null) SelectedDate = d.Date; });
        NewEventCommand = new RelayCommand<object>(p => OpenEventEditorAction?.Invoke(p switch
        {
            CalendarDay d => d.Date,
            DateTime t => t,
            _ => SelectedDate,
        }));
        // Holidays are not the user's to change.
        EditEventCommand = new RelayCommand<CalendarEvent>(e => { if (e is { IsReadOnly: false }) OpenEventEditorForEditAction?.Invoke(e); });
        DeleteEventCommand = new AsyncRelayCommand<CalendarEvent>(DeleteEventAsync);

        BuildGrid();
    }

    // ---- what the page shows -------------------------------------------------------------------

    private DateTime _month;
    /// <summary>The first day of the month shown.</summary>
    public DateTime CurrentMonth => _month;

    public string MonthTitle => _month.ToString("MMMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>Six weeks from the Monday on or before the first of the month.</summary>
    public ObservableCollection<CalendarDay> Days { get; } = new();

    private DateTime _selectedDate;
    public DateTime SelectedDate
    {
        get => _selectedDate;
        set
        {
            if (_selectedDate == value.Date) return;
            _selectedDate = value.Date;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedDayTitle));
            RaiseSelectedDay();
        }
    }

    public string SelectedDayTitle => _selectedDate.ToString("dddd d MMMM", CultureInfo.CurrentCulture);

    /// <summary>The chosen day's events, all-day ones first, then by start.</summary>
    public IReadOnlyList<CalendarEvent> SelectedDayEvents =>
        Days.FirstOrDefault(d => d.Date == _selectedDate) is { } day
            ? day.AllDayEvents.Concat(day.Events).ToList()
            : Array.Empty<CalendarEvent>();

    public bool HasSelectedDayEvents => SelectedDayEvents.Count > 0;

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; private set { if (_isLoading == value) return; _isLoading = value; OnPropertyChanged(); } }

    private string? _error;
    /// <summary>Why the events could not be shown; null when they were.</summary>
    public string? Error
    {
        get => _error;
        private set { if (_error == value) return; _error = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_error);

    public ICommand PreviousMonthCommand { get; }
    public ICommand NextMonthCommand { get; }
    public ICommand TodayCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand SelectDayCommand { get; }
    public ICommand NewEventCommand { get; }
    public ICommand EditEventCommand { get; }
    public ICommand DeleteEventCommand { get; }

    private void ShowMonth(DateTime firstOfMonth)
    {
        _month = firstOfMonth;
        OnPropertyChanged(nameof(CurrentMonth));
        OnPropertyChanged(nameof(MonthTitle));
        BuildGrid();
        LoadAsync().SafeFireAndForget(_logger, nameof(LoadAsync));
    }

    private DateTime GridStart
    {
        get
        {
            // Monday-first weeks: Sunday is the seventh day.
            var offset = ((int)_month.DayOfWeek + 6) % 7;
            return _month.AddDays(-offset);
        }
    }

    private DateTime GridEnd => GridStart.AddDays(42);

    /// <summary>Rebuilds the six weeks from the events held; no server call.</summary>
    private void BuildGrid()
    {
        var start = GridStart;
        var holidays = HolidayProvider.GetHolidaysInRange(start, GridEnd.AddDays(-1))
            .GroupBy(h => h.Date.Date)
            .ToDictionary(g => g.Key, g => g.First().Name);

        Days.Clear();
        for (var i = 0; i < 42; i++)
        {
            var date = start.AddDays(i);
            var day = new CalendarDay { Date = date, IsCurrentMonth = date.Month == _month.Month && date.Year == _month.Year };
            if (holidays.TryGetValue(date, out var name))
            {
                day.HolidayName = name;
                day.AllDayEvents.Add(new CalendarEvent
                {
                    Id = "holiday-" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Subject = name,
                    StartTime = date,
                    EndTime = date.AddDays(1),
                    IsAllDay = true,
                    IsHoliday = true,
                    EventType = "Holiday",
                    ColorHex = "#0B8043",
                });
            }

            // An event shows on every day it touches; all-day ones go in their own row.
            foreach (var e in _events.Where(e => e.StartTime < date.AddDays(1) && (e.EndTime > date || e.StartTime.Date == date))
                                     .OrderBy(e => e.StartTime))
                (e.IsAllDay ? day.AllDayEvents : day.Events).Add(e);

            Days.Add(day);
        }
        RaiseSelectedDay();
    }

    private void RaiseSelectedDay()
    {
        OnPropertyChanged(nameof(SelectedDayEvents));
        OnPropertyChanged(nameof(HasSelectedDayEvents));
    }

    // ---- loading -------------------------------------------------------------------------------

    private int _loadGeneration;

    /// <summary>Reads the shown six weeks from the company calendar.</summary>
    public async Task LoadAsync()
    {
        var userId = _identity.UserId?.ToString();
        if (string.IsNullOrEmpty(userId))
        {
            Error = "Sign in to TelnoTor to see your calendar.";
            return;
        }
        if (!_calendarApi.IsConfigured)
        {
            Error = "The calendar isn't set up for this sign-in.";
            return;
        }

        // A slower answer for a month no longer shown is dropped.
        var generation = ++_loadGeneration;
        var from = GridStart;
        var to = GridEnd;
        IsLoading = true;
        try
        {
            var events = await _calendarApi.GetEventsAsync(userId, from.ToUniversalTime(), to.ToUniversalTime());
            if (generation != _loadGeneration) return;

            await _dispatcher.InvokeAsync(() =>
            {
                _events.Clear();
                _events.AddRange(events.Select(ToCalendarEvent));
                Error = null;
                BuildGrid();
            });
        }
        catch (Exception ex)
        {
            if (generation != _loadGeneration) return;
            _logger.LogWarning($"[Calendar] events could not be loaded ({ex.GetType().Name})");
            Error = UserFacingError.Explain(ex, "The calendar could not be loaded");
        }
        finally
        {
            if (generation == _loadGeneration) IsLoading = false;
        }
    }

    // ---- what the editor hands back ------------------------------------------------------------

    /// <summary>A newly saved event.</summary>
    public void AddEventToCalendar(CalendarEvent evt)
    {
        _events.RemoveAll(e => e.Id == evt.Id);
        _events.Add(evt);
        SelectedDate = evt.StartTime.Date;
        BuildGrid();
    }

    /// <summary>A changed event replaces the one with the same Id.</summary>
    public void UpdateEventInCalendar(CalendarEvent evt)
    {
        _events.RemoveAll(e => e.Id == evt.Id || (evt.ServerId != null && e.ServerId == evt.ServerId));
        _events.Add(evt);
        BuildGrid();
    }

    /// <summary>An event that is gone from the calendar.</summary>
    public void RemoveEventFromCalendar(string id)
    {
        if (_events.RemoveAll(e => e.Id == id) > 0) BuildGrid();
    }

    private async Task DeleteEventAsync(CalendarEvent? evt)
    {
        if (evt == null || evt.IsReadOnly) return;
        if (!await _dialogService.AskQuestionAsync("Delete event", $"Delete “{evt.Subject}”?")) return;

        try
        {
            if (evt.ServerId is { } id)
            {
                await _calendarApi.DeleteEventAsync(id);
                if (AfterServerDelete != null) await AfterServerDelete(evt);
            }
            RemoveEventFromCalendar(evt.Id);
        }
        catch (CalendarRefusedException ex)
        {
            _dialogService.ShowError("Calendar", ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError("[Calendar] deleting the event failed", ex);
            _dialogService.ShowError("Calendar", UserFacingError.Explain(ex, "The event could not be deleted"));
        }
    }

    /// <summary>One stored event as a local calendar row: times in local time, attendees comma separated.</summary>
    internal static CalendarEvent ToCalendarEvent(CalendarEventDto dto) => new()
    {
        Id = dto.Id.ToString(CultureInfo.InvariantCulture),
        ServerId = dto.Id == 0 ? null : dto.Id,
        Subject = dto.Title,
        Description = dto.Description ?? string.Empty,
        Location = dto.Location,
        StartTime = AsUtc(dto.StartTimeUtc).ToLocalTime(),
        EndTime = AsUtc(dto.EndTimeUtc).ToLocalTime(),
        IsAllDay = dto.IsAllDay,
        EventType = dto.EventType.ToString(),
        ColorHex = string.IsNullOrWhiteSpace(dto.ColorHex) ? "#1A73E8" : dto.ColorHex,
        Attendees = dto.Attendees.Count == 0 ? null : string.Join(",", dto.Attendees),
        UserId = dto.OrganizerUserId ?? string.Empty,
        Sequence = dto.Sequence,
        Responses = dto.Responses,
        RoomId = dto.RoomId,
        MeetingLink = dto.MeetingLink,
    };

    /// <summary>The API sends UTC; a time read without its kind is taken as UTC too.</summary>
    private static DateTime AsUtc(DateTime t) => t.Kind switch
    {
        DateTimeKind.Utc => t,
        DateTimeKind.Local => t.ToUniversalTime(),
        _ => DateTime.SpecifyKind(t, DateTimeKind.Utc),
    };
}
