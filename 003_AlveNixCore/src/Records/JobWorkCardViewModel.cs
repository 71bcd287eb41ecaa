namespace AlveNix.Core.Records;

using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Interfaces;
using AlveNix.Core.ViewModels;

/// <summary>
/// The home card for Job Work.
///
/// It stays hidden unless Job Work is enabled for the session, so nobody who isn't using Job Work
/// ever sees the feature.
///
/// The refresh is deliberately sparse – on session change, on foreground, on a fallback timer –
/// and a mail client is not a dashboard, so nothing here polls aggressively.
/// </summary>
public sealed class JobWorkCardViewModel : ViewModelBase, IDisposable
{
    private readonly RecordsApiClient _api;
    private readonly RecordsSession _session;
    private readonly ILinkService _links;
    private readonly IDispatcherService _dispatcher;
    private readonly ILoggerService _logger;

    /// <summary>Slow on purpose – see the class comment.</summary>
    public static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Floor between unforced refreshes, so foregrounding repeatedly within 30 seconds costs one
    /// call.
    /// </summary>
    private static readonly TimeSpan MinGap = TimeSpan.FromSeconds(30);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _clockCts;
    private DateTime _lastRefreshUtc = DateTime.MinValue;

    private JobWorkSummaryDto? _summary;
    private bool _isCollapsed;
    private bool _isDismissed;
    private bool _isLoading;

    public static string PortalJobsUrl
        => AppData.ApiEndpoints.PortalApiUrl.TrimEnd('/') + "/filing?tab=jobs";

    public ObservableCollection<JobWorkReminderDto> Reminders { get; } = new();

    public JobWorkCardViewModel(RecordsApiClient api, RecordsSession session, ILinkService links,
                                IDispatcherService dispatcher, ILoggerService logger)
    {
        _api = api;
        _session = session;
        _links = links;
        _dispatcher = dispatcher;
        _logger = logger;

        RefreshCommand = new AsyncRelayCommand(() => RefreshAsync(force: true));
        OpenPortalCommand = new AsyncRelayCommand(() => _links.OpenAsync(PortalJobsUrl));
        ToggleCollapseCommand = new RelayCommand(() => IsCollapsed = !IsCollapsed);
        DismissCommand = new RelayCommand(() => { _isDismissed = true; Raise(); });

        // A change of the session can switch the card on or off without the app foregrounding.
        // Invalidate the throttle and refetch rather than waiting up to 15 minutes for the change to surface.
        _session.Changed += OnSessionChanged;
    }

    public ICommand RefreshCommand { get; }
    public ICommand OpenPortalCommand { get; }
    public ICommand ToggleCollapseCommand { get; }
    public ICommand DismissCommand { get; }

    // ---- visibility -------------------------------------------------------

    /// <summary>Off until Job Work is enabled, and while there is nothing to show or it was dismissed.</summary>
    public bool IsVisible => _session.IsJobWorkEnabled && !_isDismissed && _summary is { IsEmpty: false };

    public bool IsCollapsed { get => _isCollapsed; set { _isCollapsed = value; OnPropertyChanged(nameof(IsCollapsed)); } }
    public bool IsLoading { get => _isLoading; private set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); } }

    // ---- bound values -----------------------------------------------------

    public int ToReview => _summary?.ToReview ?? 0;
    public int NeedsJob => _summary?.NeedsJob ?? 0;
    public int Overdue => _summary?.Overdue ?? 0;

    public bool HasToReview => ToReview > 0;
    public bool HasNeedsJob => NeedsJob > 0;
    public bool HasOverdue => Overdue > 0;
    public bool HasReminders => Reminders.Count > 0;

    public string Title => "Job Work";
    /// <summary>Which client(s) the workspace covers, named so nobody reads it as a colleague's.</summary>
    public string WorkspacesLabel
        => _summary is null ? string.Empty
           : _summary.Workspaces.Count == 1 ? _summary.Workspaces[0].Name
           : $"{_summary.Workspaces.Count} clients";

    public string HeadlineText
    {
        get
        {
            if (_summary is null) return string.Empty;

            var parts = new List<string>();
            if (ToReview > 0) parts.Add($"{ToReview} to review");
            if (NeedsJob > 0) parts.Add(NeedsJob == 1 ? "1 needs a job" : $"{NeedsJob} need a job");
            if (Overdue > 0) parts.Add($"{Overdue} overdue");
            if (parts.Count == 0 && Reminders.Count > 0)
                parts.Add(Reminders.Count == 1 ? "1 reminder" : $"{Reminders.Count} reminders");

            return string.Join(" · ", parts);
        }
    }

    // ---- lifecycle --------------------------------------------------------

    public void Start()
    {
        // Calling Start again replaces the previous clock instead of running two loops side by
        // side.
        _clockCts?.Cancel();
        _clockCts = new CancellationTokenSource();
        var ct = _clockCts.Token;

        _ = Task.Run(async () =>
        {
            await RefreshAsync(force: false);
            while (!ct.IsCancellationRequested)
            {
                // Sparse. This clock exists only to pick up Portal changes made while nobody filed.
                try { await Task.Delay(RefreshEvery, ct); } catch (OperationCanceledException) { return; }
                await RefreshAsync(force: false);
            }
        }, ct);
    }

    /// <summary>Called when the app comes back to the foreground – a plausible moment to check in.</summary>
    public Task OnForegroundAsync() => RefreshAsync(force: false);

    private void OnSessionChanged()
    {
        // Invalidate the throttle and do not wait for the next clock tick: session changes are
        // rare enough that there is no point making the card lag them by up to 15 minutes.
        //
        // A session change also re-bases the card, so a previous dismissal no longer applies.
        _isDismissed = false;
        _ = RefreshAsync(force: true);
    }

    public async Task RefreshAsync(bool force)
    {
        // Disabled sessions clear the summary, which hides the card through IsVisible without a
        // network call.
        if (!_session.IsJobWorkEnabled) { Apply(null); return; }
        if (!force && DateTime.UtcNow - _lastRefreshUtc < MinGap) return;

        // A zero timeout means an overlapping refresh is dropped, not queued; a forced refresh
        // that loses the race is also dropped.
        if (!await _gate.WaitAsync(0)) return;   // one in flight at a time
        try
        {
            _dispatcher.Invoke(() => IsLoading = true);
            var dto = await _api.GetJobWorkSummaryAsync();
            // Stamped only after a call returns, so a throwing call leaves the throttle open for
            // the next attempt.
            _lastRefreshUtc = DateTime.UtcNow;
            Apply(dto ?? _summary);   // a failed call keeps what we had rather than blanking the card
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[JobWork] card refresh failed: " + ex.Message);
        }
        finally
        {
            // Runs on every path, including the disabled-throttle early returns never reaching
            // here, so IsLoading cannot stick at true once set.
            _dispatcher.Invoke(() => IsLoading = false);
            _gate.Release();
        }
    }

    private void Apply(JobWorkSummaryDto? summary)
    {
        // Both the summary and the bound collection change on the dispatcher, since RefreshAsync
        // runs from Task.Run and session events on arbitrary threads.
        _dispatcher.Invoke(() =>
        {
            _summary = summary;

            Reminders.Clear();
            // At most five reminders are shown; HeadlineText counts only these, so eight reminders
            // read as "5 reminders".
            foreach (var r in summary?.Reminders.Take(5) ?? Enumerable.Empty<JobWorkReminderDto>())
                Reminders.Add(r);

            Raise();
        });
    }

    private void Raise()
    {
        // Every derived property reads _summary or Reminders, so all of them are raised together
        // after any change.
        foreach (var p in new[]
        {
            nameof(IsVisible), nameof(ToReview), nameof(NeedsJob), nameof(Overdue),
            nameof(HasToReview), nameof(HasNeedsJob), nameof(HasOverdue), nameof(HasReminders),
            nameof(HeadlineText), nameof(WorkspacesLabel),
        })
            OnPropertyChanged(p);
    }

    public void Dispose()
    {
        // Unhooking matters because the session can outlive the card; otherwise a disposed card
        // would keep refetching on session changes.
        _session.Changed -= OnSessionChanged;
        _clockCts?.Cancel();
    }
}
