/*
 * Drives the daily briefing card: it decides when a briefing is due, gathers recent inbox mail and
 * today's calendar events, builds a deterministic digest, then asks the AI service for a narrative
 * that arrives afterwards. The minute timer from Start, ResumeAsync and the plan or setting change
 * events all go through OnForegroundAsync, which checks entitlement and the schedule before
 * calling GenerateAsync. GenerateAsync runs under a non-blocking single-flight semaphore, saves
 * the new briefing through BriefingStore before it requests the narrative, and pushes results to
 * bindable collections and properties on the dispatcher. The last briefing and today's dismissal
 * are reloaded from the store in the constructor, so they survive a restart.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Models.Calendar;
using AlveNix.Core.Services;
using AlveNix.Core.Voice;

namespace AlveNix.Core.Briefing;

/// <summary>
/// Dispose only cancels the clock task that Start launches.
/// </summary>
public sealed class BriefingViewModel : ViewModels.ViewModelBase, IDisposable
{
    // Mental-model cap: the deterministic displays describe at most this many
    // recent messages. The window itself is whatever the elapsed interval
    // implies and may be larger.
    public const int WindowMessageCap = 200;
    /// <summary>
    /// Messages requested per store page; with the shared cap of 200, four full pages fill the
    /// whole window.
    /// </summary>
    private const int PageSize = 50;
    /// <summary>
    /// Bounds the AI narrative request; a cancelled request is recorded as "timeout" in
    /// NarrativeError.
    /// </summary>
    private static readonly TimeSpan NarrativeTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Bounds the calendar call; a timeout is caught in LoadTodayEventsAsync and becomes an empty
    /// event list, so the briefing still builds.
    /// </summary>
    private static readonly TimeSpan CalendarTimeout = TimeSpan.FromSeconds(4);

    private readonly IDataStore _dataStore;
    private readonly AccountManagerService _accounts;
    private readonly Records.RecordsSession _records;
    private readonly IdentitySession _identity;
    private readonly AiAssistantService _ai;
    private readonly CalendarApiService? _calendar;
    private readonly ITextToSpeechService _tts;
    private readonly IDispatcherService _dispatcher;
    private readonly ILoggerService _logger;
    private readonly BriefingStore _store;
    /// <summary>
    /// Every local time, window and greeting is derived from this clock through LocalNow, so
    /// replacing it shifts all of them together.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Count of one. WaitAsync(0) returns false at once while another generation holds it, so
    /// overlapping requests are dropped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _generateGate = new(1, 1);
    /// <summary>
    /// Non-null once Start has launched the clock task; Dispose sets it back to null.
    /// </summary>
    private CancellationTokenSource? _clockCts;
    /// <summary>
    /// While true, the clock task keeps running but skips its work on each tick.
    /// </summary>
    private bool _suspended;

    /// <summary>
    /// The briefing on display; FillNarrativeAsync compares against it by reference to detect that
    /// a newer briefing has replaced it.
    /// </summary>
    private DailyBriefing? _current;
    /// <summary>
    /// Local date key set by Dismiss; IsVisible hides the card only while this key matches today.
    /// </summary>
    private string? _dismissedForLocalDate;
    private bool _isGenerating;
    private bool _isNarrativeLoading;
    private bool _isCollapsed;
    private string _statusText = string.Empty;
    /// <summary>
    /// Page numbers passed to GetEmailSummariesAsync start at one.
    /// </summary>
    private const int FirstPage = 1;

    /// <summary>
    /// Arguments are the email id followed by the account id.
    /// </summary>
    public event Action<string, string>? RequestOpenEmail;
    public event Action? RequestOpenCalendar;

    public ObservableCollection<BriefingItem> AttentionItems { get; } = new();
    public ObservableCollection<BriefingEvent> TodayItems { get; } = new();

    public BriefingViewModel(
        IDataStore dataStore,
        AccountManagerService accounts,
        Records.RecordsSession records,
        IdentitySession identity,
        AiAssistantService ai,
        ITextToSpeechService tts,
        IDispatcherService dispatcher,
        ILoggerService logger,
        CalendarApiService? calendar = null,
        BriefingStore? store = null,
        Func<DateTime>? utcNow = null)
    {
        _dataStore = dataStore;
        _accounts = accounts;
        _records = records;
        _identity = identity;
        _ai = ai;
        _calendar = calendar;
        _tts = tts;
        _dispatcher = dispatcher;
        _logger = logger;
        _store = store ?? new BriefingStore();
        _utcNow = utcNow ?? (() => DateTime.UtcNow);

        RefreshCommand = new AsyncRelayCommand(() => GenerateAsync(manual: true));
        DismissCommand = new RelayCommand(Dismiss);
        ReadAloudCommand = new AsyncRelayCommand(ReadAloudAsync);
        ToggleCollapseCommand = new RelayCommand(() => IsCollapsed = !IsCollapsed);
        OpenItemCommand = new RelayCommand<BriefingItem?>(i =>
        {
            if (i != null) RequestOpenEmail?.Invoke(i.EmailId, i.AccountId);
        });
        OpenEventCommand = new RelayCommand<BriefingEvent?>(e =>
        {
            if (e == null) return;
            // Events derived from an email open that email, with an empty account id when none is
            // known; other events, and email events without an id, open the calendar instead.
            if (e.FromEmail && e.EmailId != null) RequestOpenEmail?.Invoke(e.EmailId, e.AccountId ?? string.Empty);
            else RequestOpenCalendar?.Invoke();
        });
        OpenCalendarCommand = new RelayCommand(() => RequestOpenCalendar?.Invoke());

        // Restores the saved briefing and dismissal before ApplyCurrent, so the card shows the
        // last briefing at once and an earlier dismissal today still holds.
        var persisted = _store.Load();
        _current = persisted.Last;
        _dismissedForLocalDate = persisted.DismissedForLocalDate;
        ApplyCurrent();

        // These events may fire off the UI thread, so property changes are marshalled through the
        // dispatcher.
        _records.Changed += () => _dispatcher.Invoke(RaiseGateChanged);
        UserSettingsStore.BriefingSettingsChanged += () => _dispatcher.Invoke(RaiseGateChanged);
    }

    // ----- bindable state --------------------------------------------------

    /// <summary>True only when the authority is confirmed by RECORDS. Planless users and
    /// Standard users see neither this nor <see cref="IsUpsell"/> — the feature does not exist.</summary>
    public bool IsEntitled => _records.IsBriefingEnabled && UserSettingsStore.GetBriefingEnabled();

    /// <summary>A company admin previewing a disabled plan: the feature is visible but
    /// switched off, and the surface shows calm upsell text instead.
    /// Gated on the SETTING, not on a stale snapshot lingering in the store.</summary>
    public bool IsUpsell => _records.IsBriefingUpsell && UserSettingsStore.GetBriefingEnabled();

    /// <summary>Copy for both the disabled state and the upsell surface — one source.</summary>
    public string UpsellText =>
        "Daily briefing is not included in your plan. Ask your Company Admin to enable it.";

    /// <summary>The surface shows for an entitled user with something to show (today's
    /// briefing, an in-flight generation, or a Retry state) and not dismissed. An upsell
    /// always shows — it is how an admin learns the feature exists. A failed regeneration
    /// over an existing briefing keeps showing that briefing; the upsell does not.</summary>
    public bool IsVisible =>
        IsUpsell || (IsEntitled && (_current != null || IsGenerating) &&
                     !BriefingScheduler.IsDismissed(LocalNow, _dismissedForLocalDate));

    /// <summary>
    /// Re-raises every gated property after a plan or setting change; when the user is now
    /// entitled, a due check starts fire-and-forget.
    /// </summary>
    private void RaiseGateChanged()
    {
        OnPropertyChanged(nameof(IsEntitled));
        OnPropertyChanged(nameof(IsUpsell));
        OnPropertyChanged(nameof(IsVisible));
        if (IsEntitled) _ = OnForegroundAsync();
    }

    public ICommand RefreshCommand { get; }
    public ICommand DismissCommand { get; }
    public ICommand ReadAloudCommand { get; }
    public ICommand ToggleCollapseCommand { get; }
    public ICommand OpenItemCommand { get; }
    public ICommand OpenEventCommand { get; }
    public ICommand OpenCalendarCommand { get; }

    public bool IsGenerating
    {
        get => _isGenerating;
        // Also raises IsVisible, because a generation in flight makes the card visible even before
        // any briefing exists.
        private set { _isGenerating = value; OnPropertyChanged(nameof(IsGenerating)); OnPropertyChanged(nameof(IsVisible)); }
    }

    public bool IsNarrativeLoading
    {
        get => _isNarrativeLoading;
        private set { _isNarrativeLoading = value; OnPropertyChanged(nameof(IsNarrativeLoading)); OnPropertyChanged(nameof(HasNarrative)); }
    }

    public bool IsCollapsed
    {
        get => _isCollapsed;
        set { _isCollapsed = value; OnPropertyChanged(nameof(IsCollapsed)); }
    }

    public string StatusText { get => _statusText; private set { _statusText = value; OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(HasStatus)); } }
    public bool HasStatus => _statusText.Length > 0;

    public string? Narrative => _current?.Narrative;
    public bool HasNarrative => !string.IsNullOrWhiteSpace(_current?.Narrative);
    public bool HasAttention => AttentionItems.Count > 0;
    public bool HasToday => TodayItems.Count > 0;
    public bool HasCategories => !string.IsNullOrEmpty(CategoriesText);
    /// <summary>
    /// True when there is no briefing at all, as well as when the digest reports itself empty.
    /// </summary>
    public bool IsEmptyDigest => _current?.Digest.IsEmpty ?? true;

    /// <summary>
    /// At 09:15 local with no readable first name this gives "Good morning".
    /// </summary>
    public string Title => "Good " + DayPart(LocalNow) + (FirstName is { } n ? ", " + n : string.Empty);

    public string DateLabel => _current == null ? string.Empty
        : ToLocal(_current.Digest.GeneratedAtUtc).ToString("ddd d MMM, HH:mm", CultureInfo.CurrentCulture);

    public string HeadlineText
    {
        get
        {
            if (_current == null) return string.Empty;
            var d = _current.Digest;
            if (d.NewCount == 0) return "No new mail since your last briefing.";
            var sb = new StringBuilder();
            sb.Append(d.NewCount).Append(d.NewCount == 1 ? " new email" : " new emails");
            // With 3 new and 2 unread this adds ", 2 unread". With 3 new and 3 unread it adds ",
            // all unread". With 1 new and 1 unread it adds nothing.
            if (d.UnreadCount > 0 && d.UnreadCount != d.NewCount) sb.Append(", ").Append(d.UnreadCount).Append(" unread");
            else if (d.UnreadCount == d.NewCount && d.NewCount > 1) sb.Append(", all unread");
            sb.Append(" since ").Append(SinceLabel(d.WindowStartUtc));
            // The per-mailbox breakdown appears only when the digest has more than one account
            // entry, for example " (work 2, home 1)".
            if (d.PerAccount.Count > 1)
            {
                sb.Append(" (")
                  .Append(string.Join(", ", d.PerAccount.Select(a => $"{Mailbox(a.EmailAddress)} {a.NewCount}")))
                  .Append(')');
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Categories (4, "newsletters") and (2, "social") produce "Also new: 4 newsletters · 2
    /// social".
    /// </summary>
    public string CategoriesText => _current is { Digest.Categories.Count: > 0 } d
        ? "Also new: " + string.Join(" · ", d.Digest.Categories.Select(c => $"{c.Count} {c.Name}"))
        : string.Empty;

    // ----- lifecycle -------------------------------------------------------

    /// <summary>Start the local-clock task. Idempotent. The minute tick checks the
    /// WALL clock, so a suspended desktop wakes, notices the local day rolled over,
    /// and generates exactly one briefing.</summary>
    public void Start()
    {
        // A second Start returns here. After Dispose the field is null, so Start would launch a
        // new task.
        if (_clockCts != null) return;
        _clockCts = new CancellationTokenSource();
        var token = _clockCts.Token;
        // Runs on the thread pool, which is why each property change inside goes through the
        // dispatcher.
        _ = Task.Run(async () =>
        {
            try
            {
                // Catch up immediately rather than a minute from now.
                await OnForegroundAsync();
                using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
                // Cancelling the token ends the wait with an OperationCanceledException, which the
                // catch below swallows to end the loop quietly.
                while (await timer.WaitForNextTickAsync(token))
                {
                    if (_suspended) continue;
                    await OnForegroundAsync();
                    // Re-read every minute so the greeting switches day part at 12:00 and 17:00
                    // without a new briefing.
                    _dispatcher.Invoke(() => OnPropertyChanged(nameof(Title)));
                }
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    public void Suspend() => _suspended = true;

    public Task ResumeAsync()
    {
        _suspended = false;
        // Checks at once whether a briefing is due, instead of waiting up to a minute for the next
        // tick.
        return OnForegroundAsync();
    }

    public async Task OnForegroundAsync()
    {
        if (!IsEntitled) return;
        // The last generation time is converted to local time for the scheduler; null when nothing
        // has been generated yet.
        DateTime? last = _store.Load().LastGeneratedAtUtc is DateTime u ? ToLocal(u) : null;
        // Generation goes ahead only when the scheduler, given local now, the parsed configured
        // time and the last run, reports a briefing due.
        if (!BriefingScheduler.IsAutoDue(LocalNow, BriefingScheduler.ParseTime(UserSettingsStore.GetBriefingTime()), last)) return;
        await GenerateAsync(manual: false);
    }

    /// <summary>Generate one briefing. Automatic and manual requests share the same
    /// single-flight guard.</summary>
    public async Task GenerateAsync(bool manual)
    {
        if (!IsEntitled) return;
        // A caller that arrives while a generation is running returns here without any status
        // text.
        if (!await _generateGate.WaitAsync(0)) return;
        try
        {
            var nowUtc = _utcNow();
            var state = _store.Load();
            // Only manual requests are rate limited. For example, with a 15-minute interval and a
            // refresh 10 min 20 s ago, the wait is 4 min 40 s, which rounds up to "try again in 5
            // min". Math.Max keeps the figure at one or more.
            if (manual && !BriefingScheduler.CanManualRefresh(nowUtc, state.LastManualRefreshUtc))
            {
                var wait = BriefingScheduler.ManualRefreshInterval - (nowUtc - state.LastManualRefreshUtc!.Value);
                SetStatus($"Refreshed recently — try again in {Math.Max(1, (int)Math.Ceiling(wait.TotalMinutes))} min.");
                return;
            }
            // The rate-limited path has already returned, so the spinner never flips on for a
            // refused refresh.
            _dispatcher.Invoke(() => { IsGenerating = true; StatusText = string.Empty; });

            var windowStart = BriefingScheduler.WindowStart(nowUtc, state.LastGeneratedAtUtc);
            // The account list is copied once, so the same accounts feed the mail query, the
            // digest, the language and the narrative.
            var accounts = _accounts.Accounts.ToList();
            var mail = await LoadWindowAsync(accounts, windowStart);
            var events = await LoadTodayEventsAsync();

            var digest = BriefingDigestBuilder.Build(mail, accounts, events, windowStart, LocalNow, nowUtc);
            var language = PrimaryLanguage(accounts);
            var briefing = new DailyBriefing { Digest = digest, LanguageCode = language.Code, WasManual = manual };

            _logger.LogInformation(
                $"[Briefing] digest: new={digest.NewCount} unread={digest.UnreadCount} " +
                $"attention={digest.Attention.Count} today={digest.Today.Count} accounts={accounts.Count} manual={manual}");

            // Setting the new briefing and clearing the dismissal together means a fresh briefing
            // shows again even if the old one was dismissed today.
            _current = briefing;
            _dismissedForLocalDate = null;
            // Saved before the narrative request; FillNarrativeAsync later patches the narrative
            // into the stored Last.
            _store.Update(s =>
            {
                s.LastGeneratedAtUtc = nowUtc;
                if (manual) s.LastManualRefreshUtc = nowUtc;
                s.DismissedForLocalDate = null;
                s.Last = briefing;
            });
            // The cards appear and the spinner stops before the narrative request, so a slow AI
            // call never holds back the digest.
            _dispatcher.Invoke(() => { ApplyCurrent(); IsGenerating = false; });

            await FillNarrativeAsync(briefing, accounts, language);

            // Runs after the narrative attempt, so auto read-aloud speaks the narrative when one
            // arrived. It is not awaited.
            if (UserSettingsStore.GetBriefingAutoReadAloud()) _ = ReadAloudAsync();
        }
        catch (Exception ex)
        {
            // If the failure happens before _current is replaced, the previous briefing stays on
            // screen.
            _logger.LogWarning("[Briefing] generation failed: " + ex.GetType().Name);
            _dispatcher.Invoke(() => IsGenerating = false);
        }
        finally
        {
            // Released in finally, so the rate-limited return and any exception both free the
            // gate.
            _generateGate.Release();
        }
    }

    /// <summary>
    /// Walks each account's inbox newest first, page by page. It stops an account at the first
    /// message older than the window, at a short page, or when the shared cap is reached. Earlier
    /// accounts can use up the cap: if the first account has 230 messages in the window, four pages
    /// yield 200 and later accounts are not read.
    /// </summary>
    private async Task<List<EmailSummary>> LoadWindowAsync(IReadOnlyList<EmailAccount> accounts, DateTime windowStartUtc)
    {
        var result = new List<EmailSummary>();
        foreach (var account in accounts)
        {
            if (result.Count >= WindowMessageCap) break;
            try
            {
                var page = FirstPage;
                while (result.Count < WindowMessageCap)
                {
                    var batch = await _dataStore.GetEmailSummariesAsync("INBOX", account.Id, page, PageSize, false, null);
                    if (batch == null || batch.Count == 0) break;   // no count query is used
                    var reachedBeyond = false;
                    foreach (var m in batch)   // date DESC page order
                    {
                        // Pages come date-descending, so the first message older than the window
                        // means everything after it is older too.
                        if (m.ReceivedDate < windowStartUtc) { reachedBeyond = true; break; }
                        if (m.IsDeleted) continue;   // cannot arise from the queries, but cheap
                        result.Add(m);
                        if (result.Count >= WindowMessageCap) break;
                    }
                    // A page shorter than PageSize is the last one, which saves a request for an
                    // empty page.
                    if (reachedBeyond || batch.Count < PageSize) break;
                    page++;
                }
            }
            catch (Exception ex)
            {
                // A failing account keeps whatever messages it had already added, and the loop
                // moves on to the next account.
                _logger.LogWarning("[Briefing] window query failed for one account: " + ex.GetType().Name);
            }
        }
        // Merges the per-account runs into one newest-first list.
        return result.OrderByDescending(m => m.ReceivedDate).ToList();
    }

    private async Task<List<CalendarEventDto>> LoadTodayEventsAsync()
    {
        // Calendar events are left out when there is no service, the user setting is off, or no
        // API URL is configured.
        if (_calendar == null || !UserSettingsStore.GetBriefingIncludeCalendar()
            || string.IsNullOrWhiteSpace(AppData.ApiEndpoints.CalendarApiUrl))
            return new List<CalendarEventDto>();
        try
        {
            using var cts = new CancellationTokenSource(CalendarTimeout);
            // Covers local midnight to the next local midnight, expressed in UTC for the API.
            var start = LocalNow.Date;
            var userId = _identity.UserId?.ToString() ?? "me";
            // A null response is treated the same as no events.
            return await _calendar.GetEventsAsync(userId,
                start.ToUniversalTime(), start.AddDays(1).ToUniversalTime(), cts.Token)
                ?? new List<CalendarEventDto>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[Briefing] calendar unavailable: " + ex.GetType().Name);
            return new List<CalendarEventDto>();
        }
    }

    private async Task FillNarrativeAsync(DailyBriefing briefing, IReadOnlyList<EmailAccount> accounts, ComposeLanguage language)
    {
        _dispatcher.Invoke(() => IsNarrativeLoading = true);
        try
        {
            var prompt = BriefingPromptBuilder.Build(briefing.Digest, FirstName, language, LocalNow);
            // Sends the request against the default account, else the first account, else null
            // when there are no accounts.
            var accountId = accounts.FirstOrDefault(a => a.IsDefault)?.Id ?? accounts.FirstOrDefault()?.Id;
            using var cts = new CancellationTokenSource(NarrativeTimeout);
            var result = await _ai.GenerateBriefingNarrativeAsync(prompt, accountId,
                language.IsAuto ? null : language.Code, cts.Token);
            if (result.Success && !string.IsNullOrWhiteSpace(result.Value))
            {
                briefing.Narrative = result.Value.Trim();
                briefing.NarrativeError = null;
            }
            else
            {
                // A cancellation, including the NarrativeTimeout, is recorded as "timeout";
                // otherwise the service's error text is stored.
                briefing.NarrativeError = result.Cancelled ? "timeout" : result.Error;
                _logger.LogWarning("[Briefing] narrative unavailable: " + (result.Cancelled ? "timeout" : "gateway error"));
            }
        }
        catch (Exception ex)
        {
            briefing.NarrativeError = ex.GetType().Name;
            _logger.LogWarning("[Briefing] narrative failed: " + ex.GetType().Name);
        }
        finally
        {
            // Persist and refresh only if this briefing is still current (a refresh
            // may have started a newer one). The deterministic cards are already
            // visible and are never blocked by the narrative.
            if (ReferenceEquals(_current, briefing))
            {
                _store.Update(s =>
                {
                    // Patches the stored briefing only when one exists; the narrative fields are
                    // copied over explicitly.
                    if (s.Last != null)
                    {
                        s.Last.Narrative = briefing.Narrative;
                        s.Last.NarrativeError = briefing.NarrativeError;
                    }
                });
                _dispatcher.Invoke(() =>
                {
                    // When this briefing has been replaced, the loading flag is left to the newer
                    // generation, which sets and clears it itself.
                    IsNarrativeLoading = false;
                    OnPropertyChanged(nameof(Narrative));
                    OnPropertyChanged(nameof(HasNarrative));
                });
            }
        }
    }

    // ----- read aloud ------------------------------------------------------

    /// <summary>The briefing's spoken text — the narrative when ready, otherwise a
    /// deterministic reading of the counts — in the briefing's own language. Falls
    /// back to a fresh build when nothing is cached (tray action, display off).</summary>
    public async Task<string> GetSpokenTextAsync()
    {
        // This branch checks the records upsell flag directly, without the setting, so it speaks
        // the upsell text whenever the plan marks it.
        if (!IsEntitled) return _records.IsBriefingUpsell ? UpsellText : VoiceStrings.Get("BriefingOff");
        // Rebuilds when nothing was ever generated, when the last run fell on another local day,
        // or when nothing is in memory. It awaits the narrative too, but may return without a new
        // briefing if another generation holds the gate.
        if (_store.Load().LastGeneratedAtUtc is not DateTime u || ToLocal(u).Date != LocalNow.Date || _current == null)
            await GenerateAsync(manual: false);
        if (_current == null) return VoiceStrings.Get("CouldntBuildBriefing");
        return HasNarrative ? _current.Narrative! : SpokenFallback(_current.Digest);
    }

    private async Task ReadAloudAsync()
    {
        if (_current == null) return;
        try
        {
            var text = HasNarrative ? _current.Narrative! : SpokenFallback(_current.Digest);
            // A narrative is spoken in the briefing's language code; the fallback uses the
            // resolved voice language.
            await _tts.SpeakAsync(text, HasNarrative ? _current.LanguageCode : VoiceLanguage.Resolve());
        }
        catch { /* read aloud is optional; the card already shows the same content */ }
    }

    /// <summary>Deterministic read-aloud text, spoken in the local locale at the single
    /// speech seam (UI copy is not translated). Names speakers, never mailboxes.</summary>
    internal string SpokenFallback(BriefingDigest d)
    {
        // The spoken text is the title, then the counts, then up to three attention items and four
        // of today's events. Events that came from email are read without a time.
        var sb = new StringBuilder();
        sb.Append(Title).Append(". ");
        if (d.NewCount == 0) sb.Append(VoiceStrings.Get("NoNewMail")).Append(' ');
        else
        {
            sb.Append(VoiceStrings.Format("YouHaveNew", d.NewCount, VoiceStrings.Get(d.NewCount == 1 ? "EmailSingular" : "EmailPlural")));
            if (d.UnreadCount > 0) sb.Append(", ").Append(VoiceStrings.Format("Unread", d.UnreadCount));
            sb.Append(". ");
        }
        if (d.Attention.Count > 0)
        {
            sb.Append(VoiceStrings.Get("NeedsAttention"));
            foreach (var item in d.Attention.Take(3))
                sb.Append(item.Sender).Append(VoiceStrings.Get("About")).Append(item.Subject).Append(", ").Append(item.Reason).Append(". ");
        }
        if (d.Today.Count > 0)
        {
            sb.Append(VoiceStrings.Get("Today"));
            foreach (var e in d.Today.Take(4))
                sb.Append(e.FromEmail ? e.Title : $"{e.Title}{VoiceStrings.Get("At")}{e.StartLocal:HH:mm}").Append(". ");
        }
        // Trim removes the trailing space left after the last ". ".
        return sb.ToString().Trim();
    }

    // ----- dismiss ---------------------------------------------------------

    private void Dismiss()
    {
        // Hides the card until the local date changes or a new generation clears this key.
        _dismissedForLocalDate = BriefingScheduler.LocalDateKey(LocalNow);
        _store.Update(s => s.DismissedForLocalDate = _dismissedForLocalDate);
        OnPropertyChanged(nameof(IsVisible));
    }

    // ----- UI ← snapshot ---------------------------------------------------

    private void ApplyCurrent()
    {
        // Rebuilds both collections from the current digest, then raises every derived property,
        // since any of them may have changed.
        AttentionItems.Clear();
        TodayItems.Clear();
        if (_current != null)
        {
            foreach (var a in _current.Digest.Attention) AttentionItems.Add(a);
            foreach (var e in _current.Digest.Today) TodayItems.Add(e);
        }
        foreach (var p in new[] { nameof(IsVisible), nameof(Narrative), nameof(HasNarrative), nameof(HasAttention),
                                  nameof(HasToday), nameof(HasCategories), nameof(IsEmptyDigest),
                                  nameof(Title), nameof(DateLabel), nameof(HeadlineText), nameof(CategoriesText) })
            OnPropertyChanged(p);
    }

    private void SetStatus(string text)
    {
        _dispatcher.Invoke(() => StatusText = text);
        // After four seconds the status clears only if it still holds this text, so an older timer
        // never wipes a newer message.
        _ = Task.Delay(4000).ContinueWith(_ => _dispatcher.Invoke(() => { if (StatusText == text) StatusText = string.Empty; }));
    }

    // ----- helpers ---------------------------------------------------------

    private ComposeLanguage PrimaryLanguage(IReadOnlyList<EmailAccount> accounts)
    {
        // The default account's compose language wins, else the first account's; with no accounts
        // the language is automatic.
        var primary = accounts.FirstOrDefault(a => a.IsDefault) ?? accounts.FirstOrDefault();
        return primary == null
            ? ComposeLanguage.Auto
            : ComposeLanguage.FromCode(UserSettingsStore.GetComposeLanguage(primary.Id));
    }

    /// <summary>First name derived from the first word of the local part of the sign-in
    /// email. Null when it can't be read — the header then drops the name rather than
    /// inventing one.</summary>
    public string? FirstName => FirstNameFrom(_identity.Email);

    public static string? FirstNameFrom(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        // "ab12.cd@host" gives the local part "ab12.cd", then the first segment "ab12", then the
        // letters "ab", then "Ab". "x9@host" keeps a single letter and returns null.
        var local = email.Split('@')[0].Split(new[] { '.', '_', '-', '+' }, StringSplitOptions.RemoveEmptyEntries)
                         .FirstOrDefault() ?? string.Empty;
        var letters = new string(local.Where(char.IsLetter).ToArray());
        if (letters.Length < 2) return null;
        return char.ToUpperInvariant(letters[0]) + letters[1..].ToLowerInvariant();
    }

    /// <summary>
    /// Hours 0 to 11 give morning, 12 to 16 afternoon, and 17 onwards evening.
    /// </summary>
    private static string DayPart(DateTime local) =>
        local.Hour < 12 ? "morning" : local.Hour < 17 ? "afternoon" : "evening";

    private string SinceLabel(DateTime windowStartUtc)
    {
        var localStart = ToLocal(windowStartUtc);
        // Today gives "08:15", yesterday gives "yesterday 08:15", and anything older gives a
        // weekday form such as "Mon 08:15", all in the invariant culture.
        if (localStart.Date == LocalNow.Date) return localStart.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (localStart.Date == LocalNow.Date.AddDays(-1)) return "yesterday " + localStart.ToString("HH:mm", CultureInfo.InvariantCulture);
        return localStart.ToString("ddd HH:mm", CultureInfo.InvariantCulture);
    }

    private static string Mailbox(string address)
    {
        var at = address.IndexOf('@');
        // An address with no '@', or one that starts with '@', is returned whole.
        return at > 0 ? address[..at] : address;
    }

    private DateTime LocalNow => ToLocal(_utcNow());
    /// <summary>
    /// Unspecified values are marked as UTC before conversion; values already marked Local pass
    /// through ToLocalTime unchanged.
    /// </summary>
    private static DateTime ToLocal(DateTime utc) =>
        (utc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(utc, DateTimeKind.Utc) : utc).ToLocalTime();

    public void Dispose()
    {
        // Cancelling makes the clock loop's pending tick wait throw, which ends the task.
        _clockCts?.Cancel();
        _clockCts?.Dispose();
        _clockCts = null;
    }
}
