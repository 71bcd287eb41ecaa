using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Helper;
using RelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;
using AlveNix.Core.ViewModels;

namespace AlveNix.Core.OutOfOffice;

/// <summary>
/// The Out of Office dialog's logic, apart from being drawn.
///
/// Times are shown in half-hour steps, which is what people mean when they say "at 6",
/// and also keeps this free of a time-picker control that would look different on each
/// platform. Values are kept as local time and converted to an absolute moment on save.
///
/// On changing "ReplyToEveryone" back on: nothing special happens automatically — the
/// explanation is shown and the next save sends it.
/// </summary>
public class OutOfOfficeViewModel : ViewModelBase
{
    private readonly OutOfOfficeService _service;
    private readonly Models.EmailAccount _account;
    private readonly OutOfOfficeSettingDto? _existing;

    private bool _isOn;
    private bool _useDates;
    private DateTime _startDate;
    private string _startTime;
    private DateTime _endDate;
    private string _endTime;
    private bool _companyOnly;
    private string _externalMessage;
    private bool _consentGiven;
    private string? _errorText;
    private bool _isBusy;

    public const string DefaultExternalMessage =
        "Thank you for your email. I am away at the moment and will reply when I am back.";

    /// <summary>Asks the page to close itself.</summary>
    public event Action? RequestClose;

    public OutOfOfficeViewModel(OutOfOfficeService service,
        Models.EmailAccount account, OutOfOfficeSettingDto? existing)
    {
        _service = service;
        _account = account;
        _existing = existing;

        // Forty entries from "00:00" to "23:30"; entry i is hour i/2 and minute 0 or 30, so i = 19
        // gives "09:30".
        TimeChoices = Enumerable.Range(0, 48)
            .Select(i => $"{i / 2:00}:{(i % 2) * 30:00}")
            .ToArray();

        // Defaults: tomorrow 09:00 to 18:00.
        var day = DateTime.Today.AddDays(1);
        // These defaults stand unless the existing setting carries its own start or end, so a
        // blank dialog always has a valid next-day range.
        _startDate = day; _startTime = "09:00"; _endDate = day; _endTime = "18:00";

        if (existing is not null)
        {
            _isOn = existing.Enabled;
            _companyOnly = existing.Audience == OutOfOfficeAudience.CompanyOnly;
            _externalMessage = existing.ExternalMessage;
            _internalMessage = existing.InternalMessage;
            // Consent only counts for what is on the server; if out of office needs it
            // again (a new password, say), it is asked for afresh — never assumed.

            if (existing.StartsAt is not null || existing.EndsAt is not null)
            {
                _useDates = true;
                if (existing.StartsAt is not null)
                    (_startDate, _startTime) = Split(existing.StartsAt, day.AddDays(-1), "09:00");
                if (existing.EndsAt is not null)
                    (_endDate, _endTime) = Split(existing.EndsAt, day, "18:00");
            }
        }
        else
        {
            _externalMessage = DefaultExternalMessage;
        }

        // Save stays disabled while a save is running, so the same request cannot be sent twice at
        // once.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke());
    }

    // ── Header and who makes the replies ────────────────────────────────────────

    public string MailboxAddress => _account.EmailAddress;

    public string Title => $"Out of office — {_account.EmailAddress}";

    /// <summary>
    /// Never assigned in the constructor, so it keeps the enum's default value.
    /// </summary>
    public OutOfOfficeMethod Method { get; }

    /// <summary>Gmail replies itself, so there is no internal message line to show.</summary>
    public bool IsGmail => Method == OutOfOfficeMethod.Gmail;

    public bool ShowInternalMessage => !IsGmail;

    public string MethodNote => IsGmail
        ? "Gmail sends these replies itself, using the message below for everyone you choose."
        : "TelnoTor sends these replies from your address, even while your apps are closed.";

    public IReadOnlyList<string> TimeChoices { get; }

    // ── Inputs ─────────────────────────────────────────────────────────────────

    public bool IsOn
    {
        get => _isOn;
        set
        {
            // Consent and the button label depend on IsOn, so they are refreshed only when the
            // value really changes.
            if (Set(ref _isOn, value))
            {
                OnPropertyChanged(nameof(NeedsConsent));
                OnPropertyChanged(nameof(SaveLabel));
            }
        }
    }

    public bool UseDates { get => _useDates; set => Set(ref _useDates, value); }

    /// <summary>
    /// Only the date part is kept; a time of day arrives through StartTime instead.
    /// </summary>
    public DateTime StartDate { get => _startDate; set => Set(ref _startDate, value.Date); }
    /// <summary>
    /// A null from the picker becomes the default start time, so Combine never gets null.
    /// </summary>
    public string StartTime { get => _startTime; set => Set(ref _startTime, value ?? "09:00"); }

    public DateTime EndDate { get => _endDate; set => Set(ref _endDate, value.Date); }
    public string EndTime { get => _endTime; set => Set(ref _endTime, value ?? "18:00"); }

    public bool CompanyOnly
    {
        get => _companyOnly;
        // ReplyToEveryone is derived from this field, so the switch bound to it has to be told as
        // well.
        set { if (Set(ref _companyOnly, value)) OnPropertyChanged(nameof(ReplyToEveryone)); }
    }

    /// <summary>The switch for it. Back on needs no further action; see the class note.</summary>
    public bool ReplyToEveryone { get => !_companyOnly; set => CompanyOnly = !value; }

    public string ExternalMessage { get => _externalMessage; set => Set(ref _externalMessage, value ?? ""); }

    /// <summary>
    /// Kept distinct from <see cref="ExternalMessage"/>: when out of office was set up
    /// elsewhere and there is one message only, editing here must not touch that one.
    /// </summary>
    public string InternalMessage { get => _internalMessage; set => Set(ref _internalMessage, value ?? ""); }

    private string _internalMessage;

    /// <summary>True when this account has no saved consent and out of office needs it.</summary>
    public bool NeedsConsent
        => IsOn && !IsGmail && _existing?.ConsentAt is null;

    public string ConsentText =>
        "To reply while your apps are closed, TelnoTor keeps your mail password " +
        "on its server, encrypted, until out of office ends. It reads only the sender " +
        "and subject of new mail, never the message text.";

    public bool ConsentGiven { get => _consentGiven; set => Set(ref _consentGiven, value); }

    public string SaveLabel => NeedsConsent ? "Agree and turn on" : "Save";

    // ── Status and errors ──────────────────────────────────────────────────────

    /// <summary>What the server last reported, in one line.</summary>
    public string? StatusText => _existing is null ? null : StatusSentence(_existing);

    /// <summary>
    /// These three states are the ones whose status sentence asks the user to act or wait.
    /// </summary>
    public bool StatusIsWarning => _existing?.Status is OutOfOfficeStatus.NeedsPassword
        or OutOfOfficeStatus.Paused or OutOfOfficeStatus.Error;

    public bool HasStatus => StatusText is not null;

    public string? ErrorText
    {
        get => _errorText;
        private set { if (Set(ref _errorText, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    public bool IsBusy
    {
        get => _isBusy;
        // The command caches its can-execute state, so it must be told each time busy changes.
        private set { if (Set(ref _isBusy, value)) ((AsyncRelayCommand)SaveCommand).NotifyCanExecuteChanged(); }
    }

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    // ── Saving ─────────────────────────────────────────────────────────────────

    /// <summary>Builds the values to save, or the sentence explaining why not.</summary>
    public (OutOfOfficeSaveRequest? Request, string? Error) BuildRequest(DateTimeOffset now)
    {
        DateTimeOffset? start = null, end = null;
        // With dates off, start and end stay null, and the range and past checks are skipped.
        if (UseDates)
        {
            start = Combine(StartDate, StartTime);
            end = Combine(EndDate, EndTime);
            if (end <= start)
                return (null, "The end must be after the start.");
            // A past end only blocks turning out of office on; switching it off with old dates
            // still saves.
            if (IsOn && end <= now)
                return (null, "The end is already in the past.");
        }

        if (IsOn && string.IsNullOrWhiteSpace(ExternalMessage))
            return (null, "Write the message people will receive.");

        // The length is checked before trimming, so leading or trailing spaces count towards the
        // 4000.
        if (ExternalMessage?.Length > 4000
            || InternalMessage?.Length > 4000)
            return (null, "A message can be at most 4000 characters.");

        // Consent is checked last, so range and message errors are shown first.
        if (NeedsConsent && !ConsentGiven)
            return (null, "Tick the box to agree, or choose Cancel.");

        return (new OutOfOfficeSaveRequest
        {
            Enabled = IsOn,
            StartsAt = start, EndsAt = end,
            TimeZone = TimeZoneInfo.Local.Id,
            ExternalMessage = ExternalMessage?.Trim() ?? "",
            InternalMessage = IsGmail ? "" : (InternalMessage?.Trim() ?? ""),
            Audience = CompanyOnly ? OutOfOfficeAudience.CompanyOnly : OutOfOfficeAudience.Everyone,
            Method = Method,
            Consent = IsOn && !IsGmail,
        }, null);
    }

    private async Task SaveAsync()
    {
        ErrorText = null;
        // Validation runs before the early close below, so invalid input is reported even when
        // there is nothing to send.
        var built = BuildRequest(DateTimeOffset.Now);
        if (built.Request is null) { ErrorText = built.Error; return; }

        // Turning off a setting that was never stored closes the dialog without calling the
        // service.
        if (!IsOn && _existing is null)
        {
            // Nothing stored remotely, so nothing to switch off remotely.
            RequestClose?.Invoke();
            return;
        }

        IsBusy = true;
        try
        {
            var outcome = await _service.SaveAsync(_account, built.Request);
            // A non-null result is the service's own error sentence; the dialog stays open to show
            // it.
            if (outcome is not null) { ErrorText = outcome; return; }
            RequestClose?.Invoke();
        }
        catch (Exception ex)
        {
            // Any thrown error becomes a sentence in the dialog; finally clears busy whatever
            // happens.
            ErrorText = UserFacingError.Explain(ex, "Out of office was not saved");
        }
        finally { IsBusy = false; }
    }

    // ── Presentation helpers ───────────────────────────────────────────────────

    public static string StatusSentence(OutOfOfficeSettingDto s) => s.Status switch
    {
        OutOfOfficeStatus.On => s.EndsAt is { } e
            ? $"On until {e.ToLocalTime():ddd d MMM, HH:mm}."
            : "On.",
        OutOfOfficeStatus.Scheduled => s.StartsAt is { } st
            ? $"Starts {st.ToLocalTime():ddd d MMM, HH:mm}."
            : "Scheduled.",
        OutOfOfficeStatus.NeedsPassword => s.StatusDetail
            ?? "Your mail server did not accept the password. Choose Fix.",
        OutOfOfficeStatus.Paused => s.StatusDetail ?? "Paused.",
        OutOfOfficeStatus.Error => s.StatusDetail ?? "Replies stopped. TelnoTor will try again.",
        _ => "Off.",
    };

    /// <summary>A date and a chosen time, as the moment it names.</summary>
    private static DateTimeOffset Combine(DateTime date, string time)
    {
        // An unparsable time counts as midnight rather than failing.
        var tod = TimeSpan.TryParse(time, out var parsed) ? parsed : TimeSpan.Zero;
        // Unspecified kind lets the offset be applied below without DateTimeOffset rejecting a
        // Local or Utc mismatch.
        var local = DateTime.SpecifyKind(date.Date + tod, DateTimeKind.Unspecified);
        // The offset is the one in force on that date, so a summer date gets summer time even when
        // saved in winter.
        return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
    }

    /// <summary>
    /// Splits a moment into the date and an exact half-hour choice, moving a minute
    /// that is not on the half hour (for example, set elsewhere to 09:10) down to the
    /// entry before it so the picker always has a value to show.
    /// </summary>
    private static (DateTime Date, string Time) Split(DateTimeOffset? value, DateTime fallbackDate, string fallbackTime)
    {
        if (value is not { } v) return (fallbackDate, fallbackTime);
        var local = v.ToLocalTime();
        // Minutes are rounded down: 09:10 becomes 09:00 and 09:45 becomes 09:30, so the result is
        // always one of TimeChoices.
        var minute = local.Minute < 30 ? 0 : 30;
        return (local.Date, $"{local.Hour:00}:{minute:00}");
    }

    private bool Set<T>(ref T storage, T value, [CallerMemberName] string? name = null)
    {
        // Returns false on an equal value, so callers only raise dependent notifications on a real
        // change.
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(name);
        return true;
    }
}
