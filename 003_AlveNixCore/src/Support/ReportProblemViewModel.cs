/*
 * Holds the state of the form for sending a problem report, suggestion or change request, and
 * turns it into a ReportDraft for SupportService. The report type drives the window title, the
 * description hint, whether a frequency is sent, and the default for attaching logs until the
 * caller or the user sets that choice. Screenshots are a round trip with the shell: ticking
 * AttachScreenshot raises ScreenshotRequested, and the shell answers through SetScreenshot, which
 * checks the image, or through CancelScreenshot. SendAsync validates the fields, submits the
 * draft, and marks the form done when the report is sent or queued, or shows an error otherwise.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Helper;
using RelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;
using AlveNix.Core.ViewModels;

namespace AlveNix.Core.Support;

/// <summary>
/// A choice for a radio-style picker: stable value, shown label.
/// </summary>
public sealed record SupportOption(string Value, string Label)
{
    /// <summary>
    /// The picker shows Label, while Value is what gets stored and sent.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// The problem-report window.
/// </summary>
public class ReportProblemViewModel : ViewModelBase
{
    public const string PrivacyText =
        "Logs contain app events and error messages, never your passwords, mail or chat contents.";

    private readonly SupportService _service;

    /// <summary>
    /// What the report is: a problem (the default), a suggestion, or a
    /// change the user wants.
    /// </summary>
    public IReadOnlyList<SupportOption> TypeOptions { get; } = new[]
    {
        new SupportOption("problem", "Problem"),
        new SupportOption("suggestion", "Suggestion"),
        new SupportOption("change", "Change request"),
    };

    public IReadOnlyList<SupportOption> FrequencyOptions { get; } = new[]
    {
        new SupportOption("once", "Once"),
        new SupportOption("sometimes", "Sometimes"),
        new SupportOption("always", "Every time"),
    };
    public ReportProblemViewModel(SupportService service, string type = "problem", bool? attachLogs = null)
    {
        _service = service;
        // An unknown type falls back to problem; _type must be set before IsProblem is read on the
        // next line.
        _type = TypeOptions.Any(o => o.Value == type) ? type : "problem";
        _attachLogs = attachLogs ?? IsProblem;
        // Logs follow the type until the caller or the user has chosen.
        _logsTouched = attachLogs.HasValue;
        // CanSend ignores IsValid, so Send stays pressable with empty fields, and pressing it is
        // what reveals the field errors.
        SendCommand = new AsyncRelayCommand(SendAsync, () => CanSend);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke());
        SaveLogsCommand = new RelayCommand(() => SaveLogsRequested?.Invoke());
    }

    public event Action? RequestClose;

    /// <summary>
    /// The shell opens the file picker and reports back through
    /// <see cref="SetScreenshot"/> or <see cref="CancelScreenshot"/>.
    /// </summary>
    public event Action? ScreenshotRequested;

    /// <summary>The shell saves the logs.</summary>
    public event Action? SaveLogsRequested;

    public string Privacy => PrivacyText;
    public int MaxTitle => 120;
    public int MaxDescription => 5000;

    private string _type;
    public string Type
    {
        get => _type;
        set
        {
            // A null value is ignored, and so is setting the same type again.
            if (value is null || !Set(ref _type, value)) return;
            // Logs are attached by default for a problem, and not for an
            // idea or a change a user is asking for.
            if (!_logsTouched) { _attachLogs = IsProblem; OnPropertyChanged(nameof(AttachLogs)); }
            OnPropertyChanged(nameof(IsProblem));
            OnPropertyChanged(nameof(SelectedType));
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(DescriptionHint));
        }
    }

    /// <summary>
    /// <see cref="Type"/> as the picker sees it.
    /// </summary>
    public SupportOption? SelectedType
    {
        // Returns null when _type matches no option.
        get => TypeOptions.FirstOrDefault(o => o.Value == _type);
        // A null selection leaves the type unchanged, unlike SelectedFrequency, where null clears
        // the choice.
        set { if (value is not null) Type = value.Value; }
    }
    public bool IsProblem => _type == "problem";

    public string WindowTitle => _type switch
    {
        "suggestion" => "Suggest an idea",
        "change" => "Request a change",
        _ => "Report a problem",
    };

    public string DescriptionHint => _type switch
    {
        "suggestion" => "What would make the app better for you?",
        "change" => "What should work differently, and why?",
        _ => "What happened, and what did you expect? The steps to make it happen again help most.",
    };

    private string _title = "";
    public string Title
    {
        get => _title;
        set { if (Set(ref _title, value ?? "")) { OnPropertyChanged(nameof(TitleError)); OnPropertyChanged(nameof(TitleCounter)); Refresh(); } }
    }

    private string _description = "";
    public string Description
    {
        get => _description;
        set { if (Set(ref _description, value ?? "")) { OnPropertyChanged(nameof(DescriptionError)); OnPropertyChanged(nameof(DescriptionCounter)); Refresh(); } }
    }

    /// <summary>
    /// The counters use the same limits as MaxTitle and MaxDescription; 42 typed characters show as
    /// "42 / 120".
    /// </summary>
    public string TitleCounter => $"{_title.Length} / {120}";
    public string DescriptionCounter => $"{_description.Length} / {5000}";

    private string? _frequency;
    public string? Frequency
    {
        get => _frequency;
        set { if (Set(ref _frequency, value)) OnPropertyChanged(nameof(SelectedFrequency)); }
    }

    /// <inheritdoc cref="SelectedType"/>
    public SupportOption? SelectedFrequency
    {
        get => FrequencyOptions.FirstOrDefault(o => o.Value == _frequency);
        set => Frequency = value?.Value;
    }

    private bool _logsTouched;
    private bool _attachLogs;
    public bool AttachLogs
    {
        get => _attachLogs;
        // Any write, even of the current value, marks the choice as the user's, so later type
        // changes no longer reset it.
        set { _logsTouched = true; Set(ref _attachLogs, value); }
    }

    private bool _attachScreenshot;
    public bool AttachScreenshot
    {
        get => _attachScreenshot;
        set
        {
            if (!Set(ref _attachScreenshot, value)) return;
            // Ticking the box without an image asks the shell to pick one; the shell answers
            // through SetScreenshot or CancelScreenshot.
            if (value && _screenshot is null) ScreenshotRequested?.Invoke();
            // Unticking drops the image bytes, so a later send carries none.
            if (!value) ClearScreenshotBytes();
        }
    }

    private byte[]? _screenshot;
    public byte[]? Screenshot => _screenshot;
    public string? ScreenshotContentType { get; private set; }
    public bool HasScreenshot => _screenshot is not null;
    public string ScreenshotStatus => _screenshot is { } b
        ? "Screenshot attached (" + FormatSize(b.Length) + ")"
        : "";

    /// <summary>
    /// Attach an image the shell captured. Returns the reason if it was
    /// refused, so the message says why.
    /// </summary>
    public string? SetScreenshot(byte[] data)
    {
        var problem = CheckImage(data, out var contentType);
        if (problem is not null)
        {
            // A refused image shows its reason and unticks the box, which also drops any image
            // held before.
            ErrorText = problem;
            CancelScreenshot();
            return problem;
        }
        _screenshot = data;
        ScreenshotContentType = contentType;
        ErrorText = null;
        // The field is set directly under the property's name, so the change is announced without
        // running the AttachScreenshot setter's picker and clearing logic.
        Set(ref _attachScreenshot, true, nameof(AttachScreenshot));
        OnPropertyChanged(nameof(HasScreenshot));
        OnPropertyChanged(nameof(ScreenshotStatus));
        return null;
    }

    /// <summary>Cancelling the capture just clears it back to nothing.</summary>
    public void CancelScreenshot()
    {
        ClearScreenshotBytes();
        // Setting the field directly skips the setter, which would clear the bytes a second time.
        Set(ref _attachScreenshot, false, nameof(AttachScreenshot));
    }

    private void ClearScreenshotBytes()
    {
        _screenshot = null;
        ScreenshotContentType = null;
        OnPropertyChanged(nameof(HasScreenshot));
        OnPropertyChanged(nameof(ScreenshotStatus));
    }

    /// <summary>
    /// PNG or JPG only, and no larger than 5 MB.
    /// </summary>
    public static string? CheckImage(byte[] data, out string contentType)
    {
        // contentType defaults to image/png and only carries meaning when the result is null.
        contentType = "image/png";
        if (data is null || data.Length == 0)
            return "The screenshot could not be taken.";
        // 5 × 1024 × 1024 bytes is the largest image accepted.
        if (data.Length > 5242880L)
            return "This image is larger than 5 MB. Please pick a smaller one.";
        // These are the first four bytes of the PNG file signature; the data must also be longer
        // than 8 bytes.
        if (data.Length > 8 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
            return null;
        // The JPEG start-of-image marker followed by the first byte of the next marker.
        if (data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
        {
            contentType = "image/jpeg";
            return null;
        }
        return "Please pick a PNG or JPG image.";
    }

    private bool _triedToSend;

    /// <summary>
    /// The length error shows at once, but an empty title is reported only after a send has been
    /// tried.
    /// </summary>
    public string? TitleError =>
        _title.Length > 120 ? $"Keep the title to {120} characters."
        : _triedToSend && string.IsNullOrWhiteSpace(_title) ? "Please give it a short title." : null;

    public string? DescriptionError =>
        _description.Length > 5000 ? $"Keep the description to {5000} characters."
        : _triedToSend && string.IsNullOrWhiteSpace(_description) ? "Please describe it in a few words." : null;

    /// <summary>
    /// Whitespace-only text counts as empty.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(_title) && _title.Length <= 120
                           && !string.IsNullOrWhiteSpace(_description) && _description.Length <= 5000;

    private bool _isSending;
    public bool IsSending
    {
        get => _isSending;
        private set { if (Set(ref _isSending, value)) { OnPropertyChanged(nameof(SendLabel)); OnPropertyChanged(nameof(IsEditing)); Refresh(); } }
    }

    private bool _isDone;
    public bool IsDone
    {
        get => _isDone;
        private set { if (Set(ref _isDone, value)) { OnPropertyChanged(nameof(IsEditing)); Refresh(); } }
    }

    /// <summary>Fields and buttons show while the report is being written.</summary>
    public bool IsEditing => !_isDone && !_isSending;
    public bool CanSend => !_isSending && !_isDone;
    public string SendLabel => _isSending ? "Sending…" : "Send";

    private bool _isQueued;
    public bool IsQueued { get => _isQueued; private set => Set(ref _isQueued, value); }

    private string? _number;
    public string? TicketNumber { get => _number; private set => Set(ref _number, value); }

    private string? _resultText;
    public string? ResultText { get => _resultText; private set => Set(ref _resultText, value); }

    private string? _warningText;
    public string? WarningText
    {
        get => _warningText;
        private set { if (Set(ref _warningText, value)) OnPropertyChanged(nameof(HasWarning)); }
    }
    public bool HasWarning => !string.IsNullOrEmpty(_warningText);

    private string? _errorText;
    public string? ErrorText
    {
        get => _errorText;
        private set { if (Set(ref _errorText, value)) OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_errorText);

    public ICommand SendCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SaveLogsCommand { get; }

    public async Task SendAsync()
    {
        // A send in progress or a finished send ignores further presses; after a failure the user
        // can send again.
        if (!CanSend) return;
        // From now on, empty fields show their error messages.
        _triedToSend = true;
        OnPropertyChanged(nameof(TitleError));
        OnPropertyChanged(nameof(DescriptionError));
        if (!IsValid)
        {
            ErrorText = "Please fill in the title and the description.";
            return;
        }
        ErrorText = null;
        WarningText = null;
        IsSending = true;
        try
        {
            // Frequency is sent only for problems, and the screenshot only while its box is
            // ticked, even if bytes are still held.
            var draft = new ReportDraft(_type, _title, _description,
                IsProblem ? _frequency : null,
                _attachScreenshot ? _screenshot : null, ScreenshotContentType, _attachLogs);
            var result = await _service.SubmitAsync(draft);
            switch (result.Status)
            {
                // Sent shows the ticket number, the service's message and any warning.
                case SubmitStatus.Sent:
                    TicketNumber = result.Number;
                    ResultText = result.Message;
                    WarningText = result.Warning;
                    IsDone = true;
                    break;
                // Queued marks the form done without a ticket number.
                case SubmitStatus.Queued:
                    IsQueued = true;
                    ResultText = result.Message;
                    IsDone = true;
                    break;
                // Any other status keeps the form editable and shows the service's message as the
                // error.
                default:
                    ErrorText = result.Message;
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception from submitting is turned into a readable message, with the given text
            // as the fallback.
            ErrorText = UserFacingError.Explain(ex, "The report could not be sent.");
        }
        finally { IsSending = false; }
    }

    /// <summary>
    /// CanSend and the command's enabled state depend on sending and done; IsValid is raised here
    /// too for bindings that show it.
    /// </summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(CanSend));
        OnPropertyChanged(nameof(IsValid));
        ((AsyncRelayCommand)SendCommand).NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Below 1024 × 1024 bytes the size is shown in whole kilobytes, at least 1: 500 bytes gives "1
    /// KB" and 300000 gives "292 KB". From there it is megabytes with one decimal, so 2621440 gives
    /// "2.5 MB".
    /// </summary>
    internal static string FormatSize(long bytes) =>
        bytes < (1 << 20) ? $"{Math.Max(1, bytes / 1024)} KB" : $"{bytes / 1048576.0:0.0} MB";

    /// <summary>
    /// Raises a change for the calling property, or for a name passed explicitly as SetScreenshot
    /// does, only when the value changes; the bool lets setters raise dependent properties.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
