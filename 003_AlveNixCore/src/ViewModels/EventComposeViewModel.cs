using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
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
/// The event editor: a new event on a chosen date, or an existing one to change or delete.
///
/// Saving goes to the company calendar first; only an event the calendar took is handed back
/// through <see cref="OnSave"/>. Creating, changing and deleting stop at the calendar service's
/// access check (the same entitlement as sending mail), whose refusal is shown as it is given.
/// Attendees are then sent the invitation, or the cancellation, from the current account.
/// </summary>
public class EventComposeViewModel : ViewModelBase
{
    private readonly IDialogService _dialogService;
    private readonly CalendarApiService _calendarApi;
    private readonly ILoggerService _logger;
    private readonly DirectoryApiService _directoryApi;
    private readonly ISmtpService _smtpService;
    private readonly EmailAccount? _account;
    private readonly ChatMeetingLinkService _meetingLinks;

    /// <summary>The event being edited; null for a new one.</summary>
    private readonly CalendarEvent? _original;

    /// <summary>The online meeting link the event already has, kept through an edit.</summary>
    private string? _meetingLink;

    /// <summary>Set by the owner: the event as the calendar stored it.</summary>
    public Action<CalendarEvent>? OnSave { get; set; }

    /// <summary>Set by the owner: the editor was closed without saving.</summary>
    public Action? OnCancel { get; set; }

    /// <summary>Set by the owner: the event was deleted from the calendar.</summary>
    public Action<CalendarEvent>? OnDelete { get; set; }

    /// <summary>A new event on <paramref name="date"/>: an hour from the given time, or from 9:00 when only a day was given.</summary>
    public EventComposeViewModel(
        DateTime date,
        IDialogService dialogService,
        CalendarApiService calendarApi,
        ILoggerService logger,
        DirectoryApiService directoryApi,
        ISmtpService smtpService,
        EmailAccount? account,
        ChatMeetingLinkService meetingLinks)
        : this(dialogService, calendarApi, logger, directoryApi, smtpService, account, meetingLinks, null)
    {
        var start = date.TimeOfDay == TimeSpan.Zero ? date.Date.AddHours(9) : date;
        _start = start;
        _end = start.AddHours(1);
        // Rooms are offered only when the company has some; the list arrives in the background.
        LoadRoomsAsync().SafeFireAndForget(_logger, nameof(LoadRoomsAsync));
    }

    /// <summary>An existing event, to change or delete.</summary>
    public EventComposeViewModel(
        CalendarEvent evt,
        IDialogService dialogService,
        CalendarApiService calendarApi,
        ILoggerService logger,
        DirectoryApiService directoryApi,
        ISmtpService smtpService,
        EmailAccount? account,
        ChatMeetingLinkService meetingLinks)
        : this(dialogService, calendarApi, logger, directoryApi, smtpService, account, meetingLinks, evt)
    {
        _subject = evt.Subject;
        _description = evt.Description;
        _location = evt.Location ?? string.Empty;
        _start = evt.StartTime;
        // An all-day event is stored to the midnight after it; the editor shows the last day it covers.
        _end = evt.IsAllDay ? evt.EndTime.AddDays(-1) : evt.EndTime;
        _isAllDay = evt.IsAllDay;
        _selectedColor = evt.ColorHex;
        _initialRoomId = evt.RoomId;
        _meetingLink = evt.MeetingLink;
        _selectedEventType = EventTypes.Contains(evt.EventType) ? evt.EventType : nameof(CalendarEventType.Meeting);

        // Attendees come back with their answers so far; anyone without one shows no badge.
        foreach (var address in SplitAddresses(evt.Attendees))
        {
            var answer = evt.Responses.FirstOrDefault(r => string.Equals(r.Email, address, StringComparison.OrdinalIgnoreCase));
            Attendees.Add(new AttendeeChip { Name = address, Email = address, Response = answer?.Status ?? string.Empty });
        }
        RaiseAttendeeSummary();
        LoadRoomsAsync().SafeFireAndForget(_logger, nameof(LoadRoomsAsync));
    }

    private EventComposeViewModel(
        IDialogService dialogService,
        CalendarApiService calendarApi,
        ILoggerService logger,
        DirectoryApiService directoryApi,
        ISmtpService smtpService,
        EmailAccount? account,
        ChatMeetingLinkService meetingLinks,
        CalendarEvent? original)
    {
        _dialogService = dialogService;
        _calendarApi = calendarApi;
        _logger = logger;
        _directoryApi = directoryApi;
        _smtpService = smtpService;
        _account = account;
        _meetingLinks = meetingLinks;
        _original = original;

        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsSaving);
        CancelCommand = new RelayCommand(() => OnCancel?.Invoke());
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => IsExistingEvent && !IsSaving);
        SearchAttendeesCommand = new AsyncRelayCommand(SearchAttendeesAsync, () => !string.IsNullOrWhiteSpace(AttendeeSearchText));
        AddAttendeeCommand = new RelayCommand<Contact>(AddAttendee);
        RemoveAttendeeCommand = new RelayCommand<AttendeeChip>(c => { if (c != null && Attendees.Remove(c)) RaiseAttendeeSummary(); });
        CheckAvailabilityCommand = new AsyncRelayCommand(CheckAvailabilityAsync);
        AttachFilesCommand = new AsyncRelayCommand(AttachFilesAsync);
        RemoveAttachmentCommand = new RelayCommand<AttachmentInfo>(a => { if (a != null) Attachments.Remove(a); });
    }

    // ---- what the window shows -----------------------------------------------------------------

    public string WindowTitle => IsExistingEvent ? "Edit event" : "New event";

    /// <summary>True when editing an event that already exists, which may then be deleted.</summary>
    public bool IsExistingEvent => _original != null;

    private string _subject = string.Empty;
    public string Subject { get => _subject; set => Set(ref _subject, value ?? string.Empty); }

    private string _description = string.Empty;
    public string Description { get => _description; set => Set(ref _description, value ?? string.Empty); }

    private string _location = string.Empty;
    public string Location { get => _location; set => Set(ref _location, value ?? string.Empty); }

    /// <summary>The kinds an event can be, by the names the calendar stores.</summary>
    public IReadOnlyList<string> EventTypes { get; } = Enum.GetNames<CalendarEventType>();

    private string _selectedEventType = nameof(CalendarEventType.Meeting);
    public string SelectedEventType { get => _selectedEventType; set => Set(ref _selectedEventType, value ?? nameof(CalendarEventType.Meeting)); }

    private bool _isAllDay;
    public bool IsAllDay { get => _isAllDay; set { if (Set(ref _isAllDay, value)) RecheckRoom(); } }

    private string _selectedColor = "#1A73E8";
    /// <summary>The event's colour as a hex string, as the swatch picker writes it.</summary>
    public string SelectedColor { get => _selectedColor; set => Set(ref _selectedColor, string.IsNullOrWhiteSpace(value) ? "#1A73E8" : value); }

    private DateTime _start;
    private DateTime _end;

    /// <summary>The start, date and time together. A value without a date (year 1, as a bare time
    /// of day) moves only the time and keeps the chosen day.</summary>
    public DateTime StartTime
    {
        get => _start;
        set => SetStart(value.Year == 1 ? _start.Date + value.TimeOfDay : value);
    }

    /// <summary>The day of the start; setting it keeps the time of day.</summary>
    public DateTime StartDate
    {
        get => _start.Date;
        set => SetStart(value.Date + _start.TimeOfDay);
    }

    /// <summary>The end, date and time together; a value without a date moves only the time.</summary>
    public DateTime EndTime
    {
        get => _end;
        set => SetEnd(value.Year == 1 ? _end.Date + value.TimeOfDay : value);
    }

    /// <summary>The day of the end; setting it keeps the time of day.</summary>
    public DateTime EndDate
    {
        get => _end.Date;
        set => SetEnd(value.Date + _end.TimeOfDay);
    }

    private void SetStart(DateTime value)
    {
        if (value == _start) return;
        // Moving the start carries the end with it, so the event keeps its length.
        var length = _end - _start;
        _start = value;
        OnPropertyChanged(nameof(StartTime));
        OnPropertyChanged(nameof(StartDate));
        SetEnd(length > TimeSpan.Zero ? _start + length : _start.AddHours(1));
        RecheckRoom();
    }

    private void SetEnd(DateTime value)
    {
        if (value == _end) return;
        _end = value;
        OnPropertyChanged(nameof(EndTime));
        OnPropertyChanged(nameof(EndDate));
        RecheckRoom();
    }

    // ---- rooms ---------------------------------------------------------------------------------

    public ObservableCollection<RoomChoice> Rooms { get; } = new();

    /// <summary>False when the company has no rooms (only the "No room" choice is there).</summary>
    public bool HasRooms => Rooms.Count > 1;

    private RoomChoice? _selectedRoom;
    public RoomChoice? SelectedRoom
    {
        get => _selectedRoom;
        set { if (Set(ref _selectedRoom, value)) RecheckRoom(); }
    }

    private string _roomWarning = string.Empty;
    public string RoomWarning
    {
        get => _roomWarning;
        private set { if (Set(ref _roomWarning, value)) OnPropertyChanged(nameof(HasRoomWarning)); }
    }
    public bool HasRoomWarning => RoomWarning.Length > 0;

    /// <summary>The room the event had when it was opened; the stored id is matched once the list arrives.</summary>
    private Guid? _initialRoomId;

    private async Task LoadRoomsAsync()
    {
        try
        {
            var rooms = await _calendarApi.GetRoomsAsync();
            Rooms.Clear();
            Rooms.Add(new RoomChoice());
            foreach (var room in rooms) Rooms.Add(room);
            OnPropertyChanged(nameof(HasRooms));
            SelectedRoom = Rooms.FirstOrDefault(r => r.Id != null && r.Id == _initialRoomId) ?? Rooms[0];
        }
        catch (Exception ex)
        {
            // Without the room list the event can still be saved, just without a room.
            _logger.LogWarning($"[Calendar] rooms unavailable ({ex.GetType().Name})");
        }
    }

    private CancellationTokenSource? _roomCheck;

    private void RecheckRoom()
    {
        _roomCheck?.Cancel();
        if (_selectedRoom?.Id is not { } roomId)
        {
            RoomWarning = string.Empty;
            return;
        }
        _roomCheck = new CancellationTokenSource();
        CheckRoomAsync(_selectedRoom, roomId, _roomCheck.Token).SafeFireAndForget(_logger, nameof(CheckRoomAsync));
    }

    private async Task CheckRoomAsync(RoomChoice room, Guid roomId, CancellationToken ct)
    {
        var (from, to) = Span();
        bool? free;
        // The event's own booking of the room it was opened with, at its saved times, is no clash.
        var own = _original != null && roomId == _initialRoomId
            ? (_original.StartTime.ToUniversalTime(), _original.EndTime.ToUniversalTime()) : default((DateTime, DateTime)?);
        try { free = await _calendarApi.IsRoomFreeAsync(roomId, from.ToUniversalTime(), to.ToUniversalTime(), own, ct); }
        catch (OperationCanceledException) { return; }
        if (ct.IsCancellationRequested) return;

        room.IsFree = free;
        RoomWarning = free == false ? $"{room.Name} is already booked at this time." : string.Empty;
    }

    // ---- attendees -----------------------------------------------------------------------------

    public ObservableCollection<AttendeeChip> Attendees { get; } = new();

    public ObservableCollection<Contact> DirectoryResults { get; } = new();

    private string _attendeeSearchText = string.Empty;
    public string AttendeeSearchText
    {
        get => _attendeeSearchText;
        set { if (Set(ref _attendeeSearchText, value ?? string.Empty)) ((AsyncRelayCommand)SearchAttendeesCommand).NotifyCanExecuteChanged(); }
    }

    /// <summary>Addresses outside the directory, comma separated.</summary>
    private string _externalGuests = string.Empty;
    public string ExternalGuests { get => _externalGuests; set => Set(ref _externalGuests, value ?? string.Empty); }

    /// <summary>"3 attendees · 2 free, 1 busy" once availability was checked.</summary>
    public string AttendeeSummary
    {
        get
        {
            if (Attendees.Count == 0) return string.Empty;
            var text = Attendees.Count == 1 ? "1 attendee" : $"{Attendees.Count} attendees";
            var free = Attendees.Count(a => a.IsBusy == false);
            var busy = Attendees.Count(a => a.IsBusy == true);
            return free + busy == 0 ? text : $"{text} · {free} free, {busy} busy";
        }
    }
    public bool HasAttendeeSummary => Attendees.Count > 0;

    private string _availabilityStatus = string.Empty;
    public string AvailabilityStatus { get => _availabilityStatus; private set => Set(ref _availabilityStatus, value); }

    private void RaiseAttendeeSummary()
    {
        OnPropertyChanged(nameof(AttendeeSummary));
        OnPropertyChanged(nameof(HasAttendeeSummary));
    }

    private async Task SearchAttendeesAsync()
    {
        var query = AttendeeSearchText.Trim();
        if (query.Length == 0) return;
        DirectoryResults.Clear();

        if (!_directoryApi.IsAvailable(_account?.Id))
        {
            // Without a directory a typed address is still usable: it goes straight on the list.
            if (query.Contains('@')) AddAttendee(new Contact { EmailAddress = query });
            else AvailabilityStatus = "The company directory isn't available. Type the full email address instead.";
            return;
        }

        try
        {
            var found = await _directoryApi.SearchAsync(query, 20, _account?.Id);
            foreach (var c in found.Where(c => !string.IsNullOrWhiteSpace(c.EmailAddress))) DirectoryResults.Add(c);
            AvailabilityStatus = found.Count == 0 ? $"Nobody in the directory matches “{query}”." : string.Empty;
        }
        catch (Exception ex)
        {
            AvailabilityStatus = UserFacingError.Explain(ex, "The directory search did not finish");
        }
    }

    private void AddAttendee(Contact? contact)
    {
        var address = contact?.EmailAddress?.Trim();
        if (string.IsNullOrEmpty(address)) return;
        // The same person is listed once.
        if (Attendees.Any(a => string.Equals(a.Email, address, StringComparison.OrdinalIgnoreCase))) return;

        Attendees.Add(new AttendeeChip
        {
            Name = string.IsNullOrWhiteSpace(contact!.Name) ? address : contact.Name,
            Email = address,
        });
        DirectoryResults.Clear();
        AttendeeSearchText = string.Empty;
        RaiseAttendeeSummary();
    }

    /// <summary>Asks the calendar which attendees are already booked for the chosen time.</summary>
    private async Task CheckAvailabilityAsync()
    {
        var emails = AllAttendeeAddresses();
        if (emails.Count == 0)
        {
            AvailabilityStatus = "Add attendees first.";
            return;
        }

        var (from, to) = Span();
        AvailabilityStatus = "Checking…";
        try
        {
            var busy = await _calendarApi.GetFreeBusyAsync(emails, from.ToUniversalTime(), to.ToUniversalTime());
            var fromUtc = from.ToUniversalTime();
            var toUtc = to.ToUniversalTime();
            foreach (var chip in Attendees)
            {
                var person = busy.FirstOrDefault(b => string.Equals(b.Email, chip.Email, StringComparison.OrdinalIgnoreCase));
                // Touching ends are not a clash, as for rooms.
                chip.IsBusy = person?.Busy.Any(s => s.StartTimeUtc < toUtc && s.EndTimeUtc > fromUtc) ?? false;
            }
            var busyCount = Attendees.Count(a => a.IsBusy == true);
            AvailabilityStatus = busyCount == 0 ? "Everyone is free at this time." : $"{busyCount} of {Attendees.Count} already booked.";
            RaiseAttendeeSummary();
        }
        catch (Exception ex)
        {
            AvailabilityStatus = UserFacingError.Explain(ex, "Availability could not be checked");
        }
    }

    // ---- attachments ---------------------------------------------------------------------------

    /// <summary>Files sent with the invitation.</summary>
    public ObservableCollection<AttachmentInfo> Attachments { get; } = new();

    private async Task AttachFilesAsync()
    {
        var files = await _dialogService.PickAttachmentFilesAsync();
        if (files == null) return;
        foreach (var path in files.Where(File.Exists))
        {
            if (Attachments.Any(a => a.FilePath == path)) continue;
            Attachments.Add(new AttachmentInfo
            {
                FileName = Path.GetFileName(path),
                FilePath = path,
                FileSize = new FileInfo(path).Length,
            });
        }
    }

    // ---- save / delete -------------------------------------------------------------------------

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand SearchAttendeesCommand { get; }
    public ICommand AddAttendeeCommand { get; }
    public ICommand RemoveAttendeeCommand { get; }
    public ICommand CheckAvailabilityCommand { get; }
    public ICommand AttachFilesCommand { get; }
    public ICommand RemoveAttachmentCommand { get; }

    private bool _isSaving;
    public bool IsSaving
    {
        get => _isSaving;
        private set
        {
            if (!Set(ref _isSaving, value)) return;
            ((AsyncRelayCommand)SaveCommand).NotifyCanExecuteChanged();
            ((AsyncRelayCommand)DeleteCommand).NotifyCanExecuteChanged();
        }
    }

    /// <summary>The local start and end as saved: an all-day event runs from midnight to midnight.</summary>
    private (DateTime Start, DateTime End) Span()
        => IsAllDay ? (_start.Date, _end.Date.AddDays(1)) : (_start, _end);

    private List<string> AllAttendeeAddresses()
        => Attendees.Select(a => a.Email)
            .Concat(SplitAddresses(ExternalGuests))
            .Where(a => a.Contains('@'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static IEnumerable<string> SplitAddresses(string? text)
        => (text ?? string.Empty).Split([',', ';', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private async Task SaveAsync()
    {
        var (start, end) = Span();
        if (end <= start)
        {
            _dialogService.ShowError("Event", "The event has to end after it starts.");
            return;
        }
        var badGuest = SplitAddresses(ExternalGuests).FirstOrDefault(a => !a.Contains('@'));
        if (badGuest != null)
        {
            _dialogService.ShowError("Event", $"“{badGuest}” is not an email address.");
            return;
        }

        IsSaving = true;
        try
        {
            var title = string.IsNullOrWhiteSpace(Subject) ? "(No title)" : Subject.Trim();
            var attendees = AllAttendeeAddresses();
            var type = Enum.TryParse<CalendarEventType>(SelectedEventType, out var t) ? t : CalendarEventType.Meeting;

            // A call with nowhere given gets an online meeting room; without one the event is
            // still saved, with the reason noted.
            var meetingLink = _meetingLink;
            if (meetingLink == null && !IsExistingEvent && type == CalendarEventType.Call && string.IsNullOrWhiteSpace(Location) && _meetingLinks.IsAvailable)
            {
                var (url, error) = await _meetingLinks.CreateLinkAsync(title, start.ToUniversalTime(), end.ToUniversalTime(), attendees);
                if (url != null) { meetingLink = _meetingLink = url; Location = url; }
                else _logger.LogWarning("[Calendar] no meeting link: " + error);
            }

            var dto = new CalendarEventDto
            {
                Id = _original?.ServerId ?? 0,
                Title = title,
                Description = Description,
                Location = string.IsNullOrWhiteSpace(Location) ? null : Location.Trim(),
                StartTimeUtc = start.ToUniversalTime(),
                EndTimeUtc = end.ToUniversalTime(),
                IsAllDay = IsAllDay,
                EventType = type,
                ColorHex = SelectedColor,
                Attendees = attendees,
                OrganizerUserId = string.IsNullOrEmpty(_original?.UserId) ? null : _original!.UserId,
                OrganizerEmail = _account?.EmailAddress,
                RoomId = SelectedRoom?.Id,
                MeetingLink = meetingLink,
                // Every change raises the sequence, so mail clients know which invite is newest.
                Sequence = _original == null ? 0 : _original.Sequence + 1,
            };

            var isUpdate = _original?.ServerId != null;
            CalendarEventDto saved;
            try
            {
                saved = isUpdate ? await _calendarApi.UpdateEventAsync(dto) : await _calendarApi.CreateEventAsync(dto);
            }
            catch (CalendarRefusedException ex)
            {
                // Read-only access and server refusals stop here; the editor stays open.
                _dialogService.ShowError("Calendar", ex.Message);
                return;
            }

            var evt = CalendarViewModel.ToCalendarEvent(saved);
            if (_original != null) evt.Id = _original.Id;

            await SendInvitationsAsync(saved, isUpdate, start, end);
            OnSave?.Invoke(evt);
        }
        catch (Exception ex)
        {
            _logger.LogError("[Calendar] saving the event failed", ex);
            _dialogService.ShowError("Calendar", UserFacingError.Explain(ex, "The event could not be saved"));
        }
        finally
        {
            IsSaving = false;
        }
    }

    private async Task SendInvitationsAsync(CalendarEventDto saved, bool isUpdate, DateTime start, DateTime end)
    {
        if (_account == null) return;
        var recipients = saved.Attendees
            .Where(a => !a.Equals(_account.EmailAddress, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (recipients.Count == 0) return;

        var when = IsAllDay
            ? start.Date == end.Date.AddDays(-1)
                ? start.ToString("dddd d MMMM yyyy", CultureInfo.CurrentCulture) + " (all day)"
                : $"{start:dddd d MMMM yyyy} – {end.AddDays(-1):dddd d MMMM yyyy} (all day)"
            : $"{start:dddd d MMMM yyyy, h:mm tt} – {end:h:mm tt}";
        var html = $"<p><b>{WebUtility.HtmlEncode(saved.Title)}</b><br/>{WebUtility.HtmlEncode(when)}</p>" +
                   (string.IsNullOrWhiteSpace(saved.Location) ? string.Empty : $"<p>Where: {WebUtility.HtmlEncode(saved.Location)}</p>") +
                   (string.IsNullOrWhiteSpace(saved.MeetingLink) ? string.Empty
                       : $"<p><a href=\"{WebUtility.HtmlEncode(saved.MeetingLink)}\">Join the meeting</a></p>") +
                   (string.IsNullOrWhiteSpace(saved.Description) ? string.Empty
                       : $"<p>{WebUtility.HtmlEncode(saved.Description).Replace("\n", "<br/>")}</p>");

        try
        {
            await MeetingInviteMailer.SendInvitationAsync(
                _smtpService, _account, recipients, saved.Id, saved.Sequence, isUpdate, saved.Title,
                start, end, saved.Location, saved.Description, saved.MeetingLink, html,
                Attachments.Select(a => a.FilePath).Where(File.Exists).ToList());
            _logger.LogInformation($"[Calendar] invitation sent to {recipients.Count} attendee(s).");
        }
        catch (Exception ex)
        {
            // The event is saved either way; only the mail did not go.
            _logger.LogError("[Calendar] invitation email failed", ex);
            _dialogService.ShowError("Invitation not sent",
                UserFacingError.Explain(ex, "The event is saved, but the invitation email could not be sent"));
        }
    }

    private async Task DeleteAsync()
    {
        if (_original == null) return;
        if (!await _dialogService.AskQuestionAsync("Delete event", $"Delete “{_original.Subject}”?")) return;

        IsSaving = true;
        try
        {
            if (_original.ServerId is { } id)
            {
                try
                {
                    await _calendarApi.DeleteEventAsync(id);
                }
                catch (CalendarRefusedException ex)
                {
                    _dialogService.ShowError("Calendar", ex.Message);
                    return;
                }

                // Attendees hear it is off; a failed cancellation is only logged.
                if (_account != null)
                    await MeetingInviteMailer.SendCancellationAsync(_smtpService, _account, _original, _logger);
            }
            OnDelete?.Invoke(_original);
        }
        catch (Exception ex)
        {
            _logger.LogError("[Calendar] deleting the event failed", ex);
            _dialogService.ShowError("Calendar", UserFacingError.Explain(ex, "The event could not be deleted"));
        }
        finally
        {
            IsSaving = false;
        }
    }

    // ---------- tiny MVVM helper (same shape as the other view models) ----------

    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
