/*
 * Lists the user's sent reports and shows one report at a time with its history, where the user
 * can reply or attach a file while the report allows it. LoadAsync fills Items from the support
 * client, most recently updated first, and refreshes the notice about reports still queued on this
 * device. OpenAsync fetches one report into Detail, whose setter rebuilds Events and raises every
 * heading, status and permission property that depends on it. Replies and files go through the
 * same client; each success reloads the report by the id captured before the call, and IsBusy
 * blocks further sends and uploads until the call ends.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Helper;
using RelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;
using AlveNix.Core.ViewModels;

namespace AlveNix.Core.Support;

/// <summary>
/// The "My reports" window: every report you have sent, how it is
/// going, and a place to reply while it is open.
/// </summary>
public class MyReportsViewModel : ViewModelBase
{
    private readonly SupportService _service;
    /// <summary>
    /// Time source used only by CanAddFile, so the one-hour window can be checked against a fixed
    /// clock; it defaults to the current UTC time.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    public MyReportsViewModel(SupportService service, Func<DateTimeOffset>? clock = null)
    {
        _service = service;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        // A null row (nothing selected) completes without opening anything.
        OpenCommand = new AsyncRelayCommand<TicketRow>(row =>
            row is null ? Task.CompletedTask : OpenAsync(row.Id));
        // Going back clears the open report and any half-written reply; clearing Detail also
        // empties Events through its setter.
        BackCommand = new RelayCommand(() =>
        {
            Detail = null;
            ReplyText = "";
            DetailError = null!;
        });
        // The command follows CanReply; RefreshReply re-evaluates it whenever the text, the busy
        // state or the open report changes.
        SendReplyCommand = new AsyncRelayCommand(SendReplyAsync, () => CanReply);
    }

    public ICommand LoadCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand SendReplyCommand { get; }

    private IReadOnlyList<TicketRow> _items = Array.Empty<TicketRow>();
    public IReadOnlyList<TicketRow> Items
    {
        get => _items;
        private set { if (Set(ref _items, value)) OnPropertyChanged(nameof(IsEmpty)); }
    }

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        private set { if (Set(ref _isLoading, value)) OnPropertyChanged(nameof(IsEmpty)); }
    }

    /// <summary>
    /// The empty message appears only after a load has finished without error and returned no rows,
    /// so it does not show before the first load or beside an error.
    /// </summary>
    public bool IsEmpty => _loaded && !_isLoading && _items.Count == 0 && _listError is null;
    public string EmptyText => "You haven't sent any reports yet.";

    private string? _listError;
    public string? ListError
    {
        get => _listError;
        private set { if (Set(ref _listError, value)) { OnPropertyChanged(nameof(HasListError)); OnPropertyChanged(nameof(IsEmpty)); } }
    }
    public bool HasListError => !string.IsNullOrEmpty(_listError);

    private string? _pendingText;
    public string? PendingText
    {
        get => _pendingText;
        private set { if (Set(ref _pendingText, value)) OnPropertyChanged(nameof(HasPending)); }
    }
    public bool HasPending => !string.IsNullOrEmpty(_pendingText);

    private bool _loaded;

    /// <summary>
    /// A failed result leaves the previous Items in place and sets ListError instead.
    /// </summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        ListError = null;
        try
        {
            UpdatePending();
            var result = await _service.Client.GetMineAsync();
            // Set before Items so that the IsEmpty change raised by the Items setter already sees
            // a finished load.
            _loaded = true;
            if (result.Ok)
            {
                // A missing list counts as empty; rows are sorted by UpdatedAt, most recent first.
                Items = (result.Value?.Items ?? new List<TicketSummaryDto>())
                    .OrderByDescending(t => t.UpdatedAt).Select(t => new TicketRow(t)).ToList();
            }
            else ListError = result.Error;
        }
        finally { IsLoading = false; }
    }

    private void UpdatePending()
    {
        int n;
        // If the local queue cannot be read, the notice shows nothing waiting instead of failing
        // the load.
        try { n = _service.PendingCount; } catch (IOException) { n = 0; }
        // For example, 3 gives "3 reports are waiting to be sent…", and 0 hides the notice.
        PendingText = n switch
        {
            0 => null,
            1 => "1 report is waiting to be sent. Will be sent when you're back online.",
            _ => $"{n} reports are waiting to be sent. " +
                 "Will be sent when you're back online."
        };
    }

    // ---- one report ---------------------------------------------

    private TicketDetailDto? _detail;
    public TicketDetailDto? Detail
    {
        get => _detail;
        private set
        {
            if (!Set(ref _detail, value)) return;
            // Events are shown oldest first; a null report gives an empty list.
            Events = value?.Events.OrderBy(e => e.At).Select(e => new TicketEventRow(e)).ToList()
                     ?? (IReadOnlyList<TicketEventRow>)Array.Empty<TicketEventRow>();
            foreach (var p in new[] { nameof(HasDetail), nameof(DetailHeading), nameof(DetailStatus),
                                      nameof(DetailFacts), nameof(CanAddFile), nameof(AttachmentsText),
                                      nameof(IsOpenForReplies) })
                OnPropertyChanged(p);
            // CanReply depends on IsOpenForReplies, so the reply command must be re-evaluated for
            // the new report.
            RefreshReply();
        }
    }
    public bool HasDetail => _detail is not null;
    public string DetailHeading => _detail is null ? "" : $"{_detail.Number} — {_detail.Title}";
    public string DetailStatus => _detail is null ? "" :
        SupportWire.StatusLabel(_detail.Status) +
        (_detail.Status == "fixed" && !string.IsNullOrWhiteSpace(_detail.FixedInVersion)
            ? $" (in version {_detail.FixedInVersion})" : "");
    public string DetailFacts => _detail is null ? "" :
        $"{SupportWire.TypeLabel(_detail.Type)} · sent {_detail.CreatedAt.ToLocalTime():d MMM yyyy}" +
        (string.IsNullOrWhiteSpace(_detail.AppVersion) ? "" : " · version " + _detail.AppVersion);
    public string AttachmentsText => _detail is null || _detail.Attachments.Count == 0 ? "" :
        "Attached: " + string.Join(", ",
            _detail.Attachments.Select(a => $"{a.Kind} ({ReportProblemViewModel.FormatSize(a.Size)})"));

    public IReadOnlyList<TicketEventRow> Events
    {
        get => _events;
        private set => Set(ref _events, value);
    }

    private IReadOnlyList<TicketEventRow> _events = Array.Empty<TicketEventRow>();

    /// <summary>
    /// Files can be added while more information is requested, or within one hour of sending a new
    /// report: a report sent at 10:00 still accepts a file at 10:59, but the strict comparison
    /// refuses one at 11:00.
    /// </summary>
    public bool CanAddFile => !_isBusy && _detail is not null &&
        (_detail.Status == "needInfo" ||
         (_detail.Status == "new" && _clock() - _detail.CreatedAt < TimeSpan.FromHours(1)));

    /// <summary>
    /// Every status other than closed or wontDo accepts replies.
    /// </summary>
    public bool IsOpenForReplies => _detail is not null &&
        _detail.Status is not ("closed" or "wontDo");

    private string? _detailError;
    public string? DetailError
    {
        get => _detailError;
        private set { if (Set(ref _detailError, value)) OnPropertyChanged(nameof(HasDetailError)); }
    }
    public bool HasDetailError => !string.IsNullOrEmpty(_detailError);

    private string? _detailInfo;
    public string? DetailInfo
    {
        get => _detailInfo;
        private set { if (Set(ref _detailInfo, value)) OnPropertyChanged(nameof(HasDetailInfo)); }
    }
    public bool HasDetailInfo => !string.IsNullOrEmpty(_detailInfo);

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set { if (Set(ref _isBusy, value)) { OnPropertyChanged(nameof(CanAddFile)); RefreshReply(); } }
    }

    /// <summary>
    /// On failure the current Detail stays as it was and only DetailError is set, with a fallback
    /// text when the client gives none.
    /// </summary>
    public async Task OpenAsync(string ticketId)
    {
        DetailError = null;
        DetailInfo = null;
        IsBusy = true;
        try
        {
            var result = await _service.Client.GetTicketAsync(ticketId);
            if (result.Ok && result.Value is { } detail) Detail = detail;
            else DetailError = result.Error ?? "This report could not be opened.";
        }
        finally { IsBusy = false; }
    }

    private string _replyText = "";
    public string ReplyText
    {
        get => _replyText;
        set { if (Set(ref _replyText, value ?? "")) RefreshReply(); }
    }
    /// <summary>
    /// The 5000-character limit is measured on the untrimmed text, although the text that is sent
    /// is trimmed.
    /// </summary>
    public bool CanReply => IsOpenForReplies && !_isBusy && !string.IsNullOrWhiteSpace(_replyText)
                            && _replyText.Length <= 5000;

    public async Task SendReplyAsync()
    {
        // The guard is repeated because this public method can be called without going through the
        // command.
        if (!CanReply || _detail is null) return;
        IsBusy = true;
        DetailError = null;
        DetailInfo = null;
        // The id is captured before awaiting, so the reply and the reload target the same report
        // even if Detail changes in the meantime.
        var id = _detail.Id;
        try
        {
            var result = await _service.Client.ReplyAsync(id, _replyText.Trim());
            if (!result.Ok) { DetailError = result.Error; return; }
            // ReplyText is cleared only after the server accepts the reply, so a failed send keeps
            // what was typed.
            ReplyText = "";
            DetailInfo = "Reply sent.";
            var reload = await _service.Client.GetTicketAsync(id);
            // If the reload fails, the old Detail stays and the success message still shows.
            if (reload.Ok && reload.Value is { } detail) Detail = detail;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The file picker hands the bytes over; the size limit is checked
    /// here as well.
    /// </summary>
    public async Task AddFileAsync(byte[] data, string fileName, string contentType)
    {
        // Empty files are refused, and so is anything above 10 × 1024 × 1024 bytes, before any
        // upload starts.
        if (!CanAddFile || _detail is null) return;
        DetailError = null;
        DetailInfo = null;
        if (data.Length == 0) { DetailError = "The file is empty."; return; }
        if (data.Length > 10485760L)
        {
            DetailError = "The file is too large. A screenshot can be up to 5 MB, logs and other files up to 10 MB.";
            return;
        }
        IsBusy = true;
        var id = _detail.Id;
        try
        {
            var result = await _service.Client.AttachAsync(id, "file", data, fileName, contentType);
            if (!result.Ok) { DetailError = result.Error; return; }
            DetailInfo = "File added.";
            var reload = await _service.Client.GetTicketAsync(id);
            if (reload.Ok && reload.Value is { } detail) Detail = detail;
        }
        finally { IsBusy = false; }
    }

    /// <summary>The shell reads the file and reports it too large.</summary>
    public void FileTooLarge() =>
        DetailError = "The file is too large. A screenshot can be up to 5 MB, logs and other files up to 10 MB.";

    /// <summary>
    /// SendReplyCommand is always built as an AsyncRelayCommand in the constructor, so this cast
    /// holds.
    /// </summary>
    private void RefreshReply()
    {
        OnPropertyChanged(nameof(CanReply));
        ((AsyncRelayCommand)SendReplyCommand).NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Stores the value and raises a change for the calling property only when the value differs;
    /// setters use the bool result to raise their dependent properties.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
