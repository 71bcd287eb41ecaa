using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Briefing;
using AlveNix.Core.Models;
using AlveNix.Core.Records;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Services;
using AlveNix.Core.Voice;

namespace AlveNix.Core.ViewModels;

/// <summary>
/// Backs the voice assistant mic: runs the listen/understand/act loop. Availability is
/// gated on the user's Voice Assistant toggle (default on) *and* the plan carrying the
/// records pack — i.e. only while the user currently has the access.
/// </summary>
public sealed class VoiceAssistantViewModel : ViewModelBase
{
    private readonly VoiceSessionManager _session;
    private readonly EmailListViewModel _emailList;
    private readonly ReadingPaneViewModel _readingPane;
    private readonly RecordsSession _recordsSession;
    private readonly IDataStore _dataStore;
    private readonly DirectoryApiService _directoryApi;
    private readonly IVoiceNavigationService _nav;
    private readonly ITextToSpeechService _tts;
    private readonly IDispatcherService _dispatcher;
    private readonly WakeWordMonitor? _wakeMonitor;
    private readonly BriefingViewModel? _briefing;
    private readonly FolderListViewModel? _folders;
    private bool _wakeSuspended;
    private string? _lastLoggedGates;

    public VoiceAssistantViewModel(
        VoiceSessionManager session,
        EmailListViewModel emailList,
        ReadingPaneViewModel readingPane,
        RecordsSession recordsSession,
        IDataStore dataStore,
        DirectoryApiService directoryApi,
        IVoiceNavigationService nav,
        ITextToSpeechService tts,
        IDispatcherService dispatcher,
        WakeWordMonitor? wakeMonitor = null,
        BriefingViewModel? briefing = null,
        FolderListViewModel? folders = null,
        IdentitySession? identity = null)
    {
        _identity = identity;
        _folders = folders;
        _session = session;
        _emailList = emailList;
        _readingPane = readingPane;
        _recordsSession = recordsSession;
        _dataStore = dataStore;
        _directoryApi = directoryApi;
        _nav = nav;
        _tts = tts;
        _dispatcher = dispatcher;
        _wakeMonitor = wakeMonitor;
        _briefing = briefing;
        MicCommand = new AsyncRelayCommand(ToggleMicAsync);

        // The plan pack toggles async at startup; start/stop the wake listener as it does.
        _recordsSession.Changed += () => _dispatcher.Invoke(() =>
        {
            OnPropertyChanged(nameof(IsAvailable));
            _ = UpdateWakeListeningAsync();
        });

        // Re-evaluate when the AI access gate changes.
        if (_identity != null)
            _identity.AccessChanged += () => _dispatcher.Invoke(() =>
            {
                OnPropertyChanged(nameof(IsAvailable));
                _ = UpdateWakeListeningAsync();
            });

        // The Voice Assistant / wake-word toggles flip the gates — start or stop the listener.
        UserSettingsStore.VoiceSettingsChanged += () => _dispatcher.Invoke(() =>
        {
            OnPropertyChanged(nameof(IsAvailable));
            _ = UpdateWakeListeningAsync();
        });

        _session.StateChanged += state => _dispatcher.Invoke(() => ApplySessionState(state));

        if (_wakeMonitor != null)
            _wakeMonitor.WakeDetected += () => _dispatcher.Invoke(() => _ = OnWakeAsync());

        // Dictation (the mic button or a spoken command) owns the mic — release the wake word
        // for its duration, then take it back.
        DictationController.ActiveChanged += () => _dispatcher.Invoke(() => _ = UpdateWakeListeningAsync());
    }

    private readonly IdentitySession? _identity;

    /// <summary>The Voice Assistant pref is on and the plan carries the pack — the mic is usable.</summary>
    public bool IsAvailable => _recordsSession.IsVoiceEnabled
        && UserSettingsStore.GetVoiceAssistantEnabled()
        && (_identity == null || _identity.IsAiEnabled);

    private bool _isSessionActive;
    /// <summary>A listen/process session is running — drives the mic button's active state.</summary>
    public bool IsSessionActive
    {
        get => _isSessionActive;
        private set { _isSessionActive = value; OnPropertyChanged(nameof(IsSessionActive)); }
    }

    private string _statusText = string.Empty;
    /// <summary>The current status line (Listening / Processing / the result).</summary>
    public string StatusText
    {
        get => _statusText;
        private set { _statusText = value; OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(HasStatus)); }
    }

    /// <summary>True when there is a status line to show.</summary>
    public bool HasStatus => _statusText.Length > 0;

    private string _transcriptText = string.Empty;
    /// <summary>What was heard, echoed under the status (empty when nothing was heard).</summary>
    public string TranscriptText
    {
        get => _transcriptText;
        private set { _transcriptText = value; OnPropertyChanged(nameof(TranscriptText)); }
    }

    /// <summary>Toggles the mic — starts a listen/process session, or cancels a running one.</summary>
    public ICommand MicCommand { get; }

    /// <summary>Raises the audible wake-word confirmation — a synthesized dual-tone chime,
    /// never TTS. Assigned by the window; null in tests.</summary>
    public Action? WakeChime { get; set; }

    /// <summary>Availability inputs changed (plan pack or toggle) — refresh the mic's visibility.</summary>
    public void NotifyAvailabilityChanged() => OnPropertyChanged(nameof(IsAvailable));

    /// <summary>True when the wake monitor may listen: a monitor exists, wake listening is not
    /// suspended, voice is available, the wake word is toggled on, and no dictation is
    /// listening.</summary>
    private bool ShouldWakeListen
        => _wakeMonitor != null
           && !_wakeSuspended
           && IsAvailable
           && UserSettingsStore.GetVoiceWakeWordEnabled()
           && !DictationController.IsAnyRunning;

    /// <summary>Starts or stops the wake listener to match <see cref="ShouldWakeListen"/>.</summary>
    public async Task UpdateWakeListeningAsync()
    {
        if (_wakeMonitor == null) return;
        var gates = $"model={WakeWordMonitor.IsModelBundled} planFlag={_recordsSession.IsVoiceEnabled} " +
                    $"voiceOn={UserSettingsStore.GetVoiceAssistantEnabled()} wakeToggle={UserSettingsStore.GetVoiceWakeWordEnabled()} " +
                    $"suspended={_wakeSuspended} sessionRunning={_session.IsRunning} unavailable={_wakeMonitor.IsUnavailable} " +
                    $"-> listen={ShouldWakeListen}";
        // The gate summary is logged only when it differs from the last one, so repeated
        // re-evaluations with unchanged inputs don't flood the log.
        if (gates != _lastLoggedGates) { _lastLoggedGates = gates; _wakeMonitor.LogInfo?.Invoke($"Wake gates: {gates}"); }
        // The wake listener is never started while a voice session is running, because the session
        // owns the mic then. Any other case, including a gate turning off, stops a running
        // listener.
        if (ShouldWakeListen && !_session.IsRunning)
            await _wakeMonitor.StartAsync();
        else if (_wakeMonitor.IsRunning)
            await _wakeMonitor.StopAsync();
    }

    /// <summary>Stops the wake listener so its mic capture can't overlap another consumer.</summary>
    public async Task SuspendWakeListeningAsync()
    {
        _wakeSuspended = true;
        if (_wakeMonitor != null) await _wakeMonitor.StopAsync();
    }

    /// <summary>Re-evaluates and restarts the wake listener if its gates still hold.</summary>
    public Task ResumeWakeListeningAsync()
    {
        _wakeSuspended = false;
        return UpdateWakeListeningAsync();
    }

    /// <summary>Wake fired — chime, run one voice session, then re-evaluate the wake listener.</summary>
    private async Task OnWakeAsync()
    {
        // A wake event that arrives while a session is already running is dropped, so two sessions
        // never compete for the mic.
        if (_session.IsRunning) return;

        WakeChime?.Invoke();

        // This flag is read by the NotUnderstood branch to stay silent when nobody spoke. It is
        // reset in the finally block so a failed wake-started session can't leak the silent
        // behaviour into the next mic-button session.
        _wokenByWakeWord = true;
        try { await RunVoiceFlowAsync(); }
        finally { _wokenByWakeWord = false; }
        // Re-evaluating after the session lets the listener restart only if every gate still
        // holds.
        await UpdateWakeListeningAsync();
    }

    /// <summary>Maps a session state onto the mic button's active flag + status line.</summary>
    private void ApplySessionState(VoiceSessionState state)
    {
        // Any non-Idle state counts as active. The auto-clear timer checks this and won't erase a
        // status while a session runs.
        IsSessionActive = state != VoiceSessionState.Idle;
        // Only Listening and Processing have fixed text. Every other state keeps the current text,
        // so the result line written by the flow isn't overwritten when the session returns to
        // Idle.
        StatusText = state switch
        {
            VoiceSessionState.Listening => "Listening…",
            VoiceSessionState.Processing => "Processing…",
            _ => StatusText,                       // the result status is set by the loop
        };
    }

    private async Task ToggleMicAsync()
    {
        // A press during a running session cancels it and does nothing else. The running flow then
        // finishes its own wake re-evaluation and status fade.
        if (_session.IsRunning)
        {
            _session.CancelSession();
            return;
        }

        // The mic capture is single-owner: stop the wake listener before a voice session
        // opens its own stream, then re-evaluate it once the session is done.
        if (_wakeMonitor != null) await _wakeMonitor.StopAsync();
        await RunVoiceFlowAsync();
        await UpdateWakeListeningAsync();
    }

    // Wake-word session state: a wake-started session that hears nothing exits silently
    // rather than speaking "didn't get that".
    private bool _wokenByWakeWord;
    private CancellationTokenSource? _statusClearCts;
    private const int ResultChipSeconds = 8;

    /// <summary>Listen → route → act, reflecting state in the status line. The orchestration
    /// lives in <see cref="RunVoiceFlowCoreAsync"/>; the result status then fades after
    /// <see cref="ResultChipSeconds"/>.</summary>
    private async Task RunVoiceFlowAsync()
    {
        // Any pending fade from an earlier result is cancelled first, so it can't clear a status
        // this run writes.
        _statusClearCts?.Cancel();
        await RunVoiceFlowCoreAsync();
        ScheduleStatusClear();
    }

    /// <summary>
    /// Auto-clear: after <see cref="ResultChipSeconds"/> the shown status fades, unless a session
    /// has become active or the status has changed in the meantime.
    /// </summary>
    private void ScheduleStatusClear()
    {
        // Only one fade timer is pending at a time, and a new schedule replaces the old one.
        _statusClearCts?.Cancel();
        // The text is captured now, so the fade clears only this exact status. Anything written
        // later, for example by a new session, survives.
        var shown = StatusText;
        // An empty status has nothing to fade, so no timer is started.
        if (shown.Length == 0) return;
        var cts = _statusClearCts = new CancellationTokenSource();
        _ = Task.Delay(TimeSpan.FromSeconds(ResultChipSeconds), cts.Token).ContinueWith(t =>
        {
            // A cancelled delay means a newer run or schedule took over, and this timer must not
            // touch the status.
            if (t.IsCanceled) return;
            // The continuation runs on a pool thread, so the check and the write are marshalled to
            // the dispatcher.
            _dispatcher.Invoke(() =>
            {
                // The status is cleared only if no session is active and the text is still the one
                // that was shown eight seconds earlier.
                if (!IsSessionActive && StatusText == shown)
                    StatusText = string.Empty;
            });
        }, TaskScheduler.Default);
    }

    private async Task RunVoiceFlowCoreAsync()
    {
        // Any speech still playing is cut off, so the assistant doesn't talk over the new
        // listening phase.
        _tts.Stop();
        TranscriptText = string.Empty;
        StatusText = string.Empty;

        var language = UserSettingsStore.GetVoiceLanguage();
        // The stored value "auto" maps to null, which leaves language detection to the session.
        _session.PreferredLanguage = language == "auto" ? null : language;   // "auto" = detect
        _session.AccountId = _nav.CurrentAccountId;   // scopes the 30-day command memory
        var outcome = await _session.RunSessionAsync();
        // A null outcome ends the flow with the status and transcript left empty.
        if (outcome == null) return;

        TranscriptText = outcome.Transcript ?? string.Empty;

        switch (outcome.Kind)
        {
            case VoiceOutcomeKind.Command:
                // For an AI-resolved command, the reading is shown and spoken before the command
                // runs. The user hears what will happen before it takes effect.
                if (outcome.ResolvedByAi)
                {
                    // The AI connected a garbled question to a command — confirm the reading so the
                    // user knows what ran.
                    var understood = VoiceStrings.Format("UnderstoodAs", DescribeIntent(outcome.Intent!));
                    StatusText = understood;
                    await SpeakIfEnabledAsync(understood);
                }
                else StatusText = VoiceStrings.Get("Executing");
                await ExecuteIntentAsync(outcome.Intent!);
                break;
            case VoiceOutcomeKind.Dictation:
                StatusText = string.Empty;
                break;
            case VoiceOutcomeKind.NotUnderstood:
                // The silent exit applies only to a wake-word session with a blank transcript. A
                // mic-button press, or any heard text, still gets the "didn't get that" reply.
                if (_wokenByWakeWord && string.IsNullOrWhiteSpace(outcome.Transcript))
                {
                    // Woken, then nothing said at all: exit silently so stray noise
                    // can't produce a "didn't get that".
                    StatusText = string.Empty;
                }
                else
                {
                    StatusText = VoiceStrings.Get("DidntGetThat");
                    await SpeakIfEnabledAsync(VoiceStrings.Get("DidntGetThat"));
                }
                break;
            case VoiceOutcomeKind.NoSpeech:
                StatusText = VoiceStrings.Get("HeardNothing");
                break;
            case VoiceOutcomeKind.Cancelled:
                StatusText = VoiceStrings.Get("Cancelled");
                break;
            case VoiceOutcomeKind.Failed:
                // When the session gives no message, this fixed fallback line is shown.
                StatusText = outcome.Message ?? "Voice is unavailable right now.";
                break;
        }
    }

    private async Task ExecuteIntentAsync(VoiceIntent intent)
    {
        // Every intent, including navigation-only ones, requires a current account. Without one,
        // nothing runs.
        var accountId = _nav.CurrentAccountId;
        if (accountId == null)
        {
            StatusText = VoiceStrings.Get("NoAccount");
            return;
        }

        try
        {
            switch (intent.Kind)
            {
                case VoiceIntentKind.OpenInbox:
                    await _nav.ShowMailViewAsync();
                    await _emailList.LoadEmailsForFolder("INBOX", accountId);
                    StatusText = VoiceStrings.Get("InboxOpened");
                    break;

                case VoiceIntentKind.ShowUnread:
                    var unread = await _dataStore.SearchEmailsAdvancedAsync(new SearchFilter { IsUnread = true }, accountId);
                    await _nav.ShowMailViewAsync();
                    _emailList.LoadSearchResults(unread, "Unread emails");
                    StatusText = unread.Count == 0 ? "No unread emails." : $"{unread.Count} unread.";
                    break;

                case VoiceIntentKind.SearchFromSender:
                    var fromResults = await _dataStore.SearchEmailsAdvancedAsync(new SearchFilter { From = intent.Entity }, accountId);
                    await _nav.ShowMailViewAsync();
                    _emailList.LoadSearchResults(fromResults, $"From {intent.Entity}");
                    StatusText = fromResults.Count == 0 ? $"No emails from {intent.Entity}." : $"{fromResults.Count} from {intent.Entity}.";
                    break;

                case VoiceIntentKind.ReadLatest:
                    await ReadLatestAsync(accountId);
                    break;

                case VoiceIntentKind.OpenEmail:
                    await OpenEmailAsync(intent.Entity!, accountId);
                    break;

                case VoiceIntentKind.ComposeTo:
                    await ComposeToAsync(intent.Entity!, accountId);
                    break;

                case VoiceIntentKind.Reply:
                    // A reply needs either a selected row or an email open in the pane. Either one
                    // is enough.
                    if (_emailList.SelectedSummary == null && _readingPane.DisplayedEmail == null)
                    {
                        StatusText = VoiceStrings.Get("SelectEmailToReply");
                        break;
                    }
                    await _nav.OpenReplyAsync();
                    StatusText = VoiceStrings.Get("ReplyOpened");
                    break;

                case VoiceIntentKind.MarkRead:
                case VoiceIntentKind.MarkUnread:
                    var target = _emailList.SelectedSummary;
                    if (target == null) { StatusText = VoiceStrings.Get("SelectEmailFirst"); break; }
                    if (intent.Kind == VoiceIntentKind.MarkRead) { _emailList.MarkAsReadCommand.Execute(target); StatusText = VoiceStrings.Get("MarkedRead"); }
                    else { _emailList.MarkAsUnreadCommand.Execute(target); StatusText = VoiceStrings.Get("MarkedUnread"); }
                    break;

                case VoiceIntentKind.Help:
                    var help = HelpText(UserSettingsStore.GetVoiceLanguage());
                    StatusText = help;
                    await SpeakIfEnabledAsync(help);
                    break;

                case VoiceIntentKind.Dictate:
                {
                    var composer = _nav.ActiveComposer;
                    if (composer == null)
                    {
                        // With no composer up, speaking "dictate" is a natural way to try to start
                        // one — say how.
                        StatusText = VoiceStrings.Get("NoComposerStatus");
                        await SpeakIfEnabledAsync(VoiceStrings.Get("NoComposerSpoken"));
                    }
                    else
                        await StartDictationAsync(composer);
                    break;
                }

                case VoiceIntentKind.ComposeAndDictate:
                {
                    // Compose to the recipient, then wait for the new composer and dictate the
                    // body into it.
                    var before = _nav.ActiveComposer;
                    await ComposeToAsync(intent.Entity!, accountId);
                    ComposeViewModel? opened = null;
                    // This polls for up to about 3 s (30 × 100 ms) for a composer. The composer
                    // must differ by reference from the one open before the compose call, so a
                    // composer that was already open isn't mistaken for the new one.
                    for (int i = 0; i < 30 && opened == null; i++)
                    {
                        var c = _nav.ActiveComposer;
                        if (c != null && !ReferenceEquals(c, before)) opened = c;
                        else await Task.Delay(100);
                    }
                    // If no new composer appeared in time, the compose step has already set the
                    // status and dictation is skipped.
                    if (opened != null) await StartDictationAsync(opened);
                    break;
                }

                case VoiceIntentKind.Briefing:
                    if (_briefing == null) { StatusText = VoiceStrings.Get("BriefingUnavailable"); break; }
                    await _nav.ShowMailViewAsync();       // See your day, hear your day
                    StatusText = VoiceStrings.Get("HeresYourBriefing");
                    var briefingSpoken = await _briefing.GetSpokenTextAsync();
                    // Briefing speech always plays, whatever the spoken-responses setting, because
                    // hearing the day is the point of this intent. A speech failure is ignored.
                    try { await _tts.SpeakAsync(briefingSpoken, VoiceLanguage.Resolve(), CancellationToken.None); }
                    catch { }
                    break;

                case VoiceIntentKind.OpenFolder:
                    await OpenFolderAsync(intent.Entity!, accountId);
                    break;

                case VoiceIntentKind.OpenCalendar:
                    await _nav.NavigateAsync("Calendar");
                    StatusText = VoiceStrings.Get("CalendarOpened");
                    break;

                case VoiceIntentKind.OpenContacts:
                    await _nav.NavigateAsync("Contacts");
                    StatusText = VoiceStrings.Get("ContactsOpened");
                    break;

                case VoiceIntentKind.OpenSettings:
                    await _nav.NavigateAsync("Settings");
                    StatusText = VoiceStrings.Get("SettingsOpened");
                    break;

                case VoiceIntentKind.OpenVault:
                    await _nav.NavigateAsync("Vault");
                    StatusText = VoiceStrings.Get("VaultOpened");
                    break;

                case VoiceIntentKind.Refresh:
                    await _nav.ShowMailViewAsync();
                    StatusText = VoiceStrings.Get("Refreshing");
                    // The status is set before the refresh runs, so it stays in place while the
                    // list reloads.
                    _emailList.RefreshCommand.Execute(null);
                    break;

                case VoiceIntentKind.NextEmail:
                case VoiceIntentKind.PreviousEmail:
                    // Moving next or previous needs a starting point: an open email or a selected
                    // row.
                    if (_readingPane.DisplayedEmail == null && _emailList.SelectedSummary == null)
                    { StatusText = VoiceStrings.Get("NothingOpen"); break; }
                    var next = intent.Kind == VoiceIntentKind.NextEmail;
                    await MoveSelectionAsync(next ? 1 : -1, accountId);
                    StatusText = VoiceStrings.Get(next ? "NextOpened" : "PreviousOpened");
                    break;

                case VoiceIntentKind.ReadThis:
                    await ReadOpenEmailAsync();
                    break;

                case VoiceIntentKind.Summarize:
                    await SummarizeOpenEmailAsync();
                    break;

                case VoiceIntentKind.CloseEmail:
                    _readingPane.ClosePaneCommand.Execute(null);
                    StatusText = VoiceStrings.Get("Closed");
                    break;

                case VoiceIntentKind.ReplyAll:
                    if (_emailList.SelectedEmail == null && _readingPane.DisplayedEmail == null)
                    { StatusText = VoiceStrings.Get("SelectEmailToReply"); break; }
                    (_readingPane.DisplayedEmail != null ? _readingPane.ReplyAllCommand : _emailList.ReplyAllCommand)
                        .Execute(null);
                    StatusText = VoiceStrings.Get("ReplyAllOpened");
                    break;

                case VoiceIntentKind.Forward:
                    if (_emailList.SelectedEmail == null && _readingPane.DisplayedEmail == null)
                    { StatusText = VoiceStrings.Get("SelectEmailFirst"); break; }
                    (_readingPane.DisplayedEmail != null ? _readingPane.ForwardCommand : _emailList.ForwardCommand)
                        .Execute(null);
                    StatusText = VoiceStrings.Get("ForwardOpened");
                    // Forward optionally carries a recipient. Addressing waits for the forward
                    // overlay to appear.
                    if (!string.IsNullOrWhiteSpace(intent.Entity))
                        await AddressActiveComposerAsync(intent.Entity!, accountId);
                    break;

                case VoiceIntentKind.Archive:
                {
                    var s = _emailList.SelectedSummary;
                    if (s == null) { StatusText = VoiceStrings.Get("SelectEmailFirst"); break; }
                    _emailList.ArchiveEmailCommand.Execute(s);
                    StatusText = VoiceStrings.Get("Archived");
                    break;
                }

                case VoiceIntentKind.MarkSpam:
                {                                          // destructive — explicit confirm first
                    var s = _emailList.SelectedSummary;
                    if (s == null) { StatusText = VoiceStrings.Get("SelectEmailFirst"); break; }
                    // Spam is marked only after a spoken "yes". Any other answer, silence or
                    // cancellation leaves the email untouched.
                    if (await ConfirmAsync(VoiceStrings.Get("SpamQuestion")))
                    { _emailList.MarkAsSpamCommand.Execute(s); StatusText = VoiceStrings.Get("MarkedSpam"); }
                    else StatusText = VoiceStrings.Get("NotDone");
                    break;
                }

                case VoiceIntentKind.MoveTo:
                {
                    if (_emailList.SelectedSummary == null) { StatusText = VoiceStrings.Get("SelectEmailFirst"); break; }
                    // A null folder means resolution already set its own status (cancelled or no
                    // such folder), so nothing is overwritten here.
                    var folder = await ResolveFolderAsync(intent.Entity!, accountId);
                    if (folder != null)
                    {
                        // A move is confirmed by voice first, like spam. The command receives the
                        // folder path, not its name.
                        if (await ConfirmAsync(VoiceStrings.Format("MoveQuestion", folder.Name)))
                        { _emailList.MoveEmailCommand.Execute(folder.Path); StatusText = VoiceStrings.Format("Moved", folder.Name); }
                        else StatusText = VoiceStrings.Get("NotDone");
                    }
                    break;
                }

                case VoiceIntentKind.SearchSubject:
                    await SearchAsync(new SearchFilter { Subject = intent.Entity }, intent.Entity!, accountId);
                    break;

                case VoiceIntentKind.SearchKeyword:
                    await SearchAsync(new SearchFilter { GeneralText = intent.Entity }, intent.Entity!, accountId);
                    break;

                case VoiceIntentKind.ShowAttachments:
                    await SearchAsync(new SearchFilter { HasAttachment = true }, VoiceStrings.Get("AttachmentsLabel"), accountId);
                    break;

                case VoiceIntentKind.ShowImportant:
                    await SearchAsync(new SearchFilter { IsHighPriority = true }, VoiceStrings.Get("ImportantLabel"), accountId);
                    break;

                case VoiceIntentKind.NextPage:
                    await _nav.ShowMailViewAsync();
                    if (_emailList.LoadNextPageCommand.CanExecute(null)) { _emailList.LoadNextPageCommand.Execute(null); StatusText = VoiceStrings.Get("MorePage"); }
                    else StatusText = VoiceStrings.Get("NoMorePages");
                    break;

                case VoiceIntentKind.PreviousPage:
                    await _nav.ShowMailViewAsync();
                    if (_emailList.LoadPreviousPageCommand.CanExecute(null)) { _emailList.LoadPreviousPageCommand.Execute(null); StatusText = VoiceStrings.Get("PreviousPageShown"); }
                    else StatusText = VoiceStrings.Get("NoMorePages");
                    break;

                case VoiceIntentKind.ReplyAndDictate:
                {
                    if (_emailList.SelectedSummary == null && _readingPane.DisplayedEmail == null)
                    { StatusText = VoiceStrings.Get("SelectEmailToReply"); break; }
                    var before = _nav.ActiveComposer;
                    await _nav.OpenReplyAsync();
                    ComposeViewModel? opened = null;
                    // This is the same about 3 s wait for a new composer as in
                    // compose-and-dictate. If none appears, the reply is still treated as opened,
                    // only without dictation.
                    for (int i = 0; i < 30 && opened == null; i++)
                    {
                        var c = _nav.ActiveComposer;
                        if (c != null && !ReferenceEquals(c, before)) opened = c;
                        else await Task.Delay(100);
                    }
                    if (opened == null) StatusText = VoiceStrings.Get("ReplyOpened");
                    else await StartDictationAsync(opened);
                    break;
                }

                case VoiceIntentKind.Delete:
                {
                    var s = _emailList.SelectedSummary;
                    if (s == null)
                    {
                        StatusText = VoiceStrings.Get("SelectEmailFirst");
                        break;
                    }
                    // Delete runs without a voice confirmation and relies on the list's own undo.
                    _emailList.DeleteEmailCommand.Execute(s);    // the list's normal undo applies
                    // The status is cleared, so no result line competes with whatever the delete
                    // command shows.
                    StatusText = string.Empty;
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            StatusText = VoiceStrings.Get("ThatDidntWork");
        }
    }

    /// <summary>Read the newest email in the current folder, with a spoken intro.</summary>
    private async Task ReadLatestAsync(string accountId)
    {
        await _nav.ShowMailViewAsync();
        // An empty list is filled from the inbox first, so "read latest" works before any folder
        // has been opened.
        if (_emailList.Emails.Count == 0)
            await _emailList.LoadEmailsForFolder("INBOX", accountId);

        // "Latest" means the first row of the list as currently ordered.
        var latest = _emailList.Emails.FirstOrDefault();
        if (latest == null)
        {
            StatusText = VoiceStrings.Get("NoEmailsHere");
            return;
        }
        await OpenAndSpeakAsync(latest, VoiceStrings.Get("OpenedLatest"));
    }

    /// <summary>Open an email by spoken entity — an ordinal ("5th email") or a text match (sender).</summary>
    private async Task OpenEmailAsync(string entity, string accountId)
    {
        await _nav.ShowMailViewAsync();
        if (_emailList.Emails.Count == 0)
            await _emailList.LoadEmailsForFolder("INBOX", accountId);

        var emails = _emailList.Emails;
        if (emails.Count == 0)
        {
            StatusText = VoiceStrings.Get("NoEmailsHere");
            await SpeakIfEnabledAsync(StatusText);
            return;
        }

        EmailSummary? target;
        // An ordinal is 1-based. For example, "5th email" picks emails[4], and asking for the 5th
        // of 3 emails reports that there are only 3.
        if (VoiceOrdinal.TryParse(entity, out var n))
        {
            if (n > emails.Count)
            {
                StatusText = VoiceStrings.Format("OnlyNEmails", emails.Count);
                await SpeakIfEnabledAsync(StatusText);
                return;
            }
            target = emails[n - 1];
        }
        else
        {
            // Any entity that isn't an ordinal is matched against the list as text, for example a
            // sender.
            target = VoiceEmailMatcher.Find(emails, entity);
            if (target == null)
            {
                StatusText = VoiceStrings.Format("NoEmailMatching", entity);
                await SpeakIfEnabledAsync(StatusText);
                return;
            }
        }

        await OpenAndSpeakAsync(target, VoiceStrings.Format("OpenedEmailFrom", DisplayName(target.From)));
    }

    /// <summary>Open one list summary in the reading pane and (when voice responses are on) read it
    /// aloud back — sender, subject and the opening sentences of the body.</summary>
    private async Task OpenAndSpeakAsync(EmailSummary summary, string status)
    {
        // Highlight AND load on the same path as clicking the row.
        _dispatcher.Invoke(() => _emailList.SelectedSummary = summary);
        await _nav.OpenEmailAsync(summary);
        StatusText = status;

        // With spoken responses off, the email is only opened and shown.
        if (!UserSettingsStore.GetVoiceSpokenResponses()) return;

        var spoken = VoiceStrings.Format("EmailFromSubject", summary.From, summary.Subject);

        // The pane body is delay-loaded from the server — wait briefly for it.
        for (int i = 0; i < 30 && !PaneShowsBodyOf(summary); i++)
            await Task.Delay(100);
        var body = PaneShowsBodyOf(summary) ? _readingPane.DisplayedEmail!.Body : null;
        if (!string.IsNullOrWhiteSpace(body))
        {
            // Only the first 6 sentences are read aloud.
            var snippet = HtmlToSpokenText(body, 6);     // a couple of sentences up front
            if (snippet.Length > 0) spoken += " " + snippet;
        }
        await SpeakIfEnabledAsync(spoken);
    }

    /// <summary>
    /// The pane is checked by Id and for a non-empty body. A previously shown email, or a body
    /// still loading, doesn't count.
    /// </summary>
    private bool PaneShowsBodyOf(EmailSummary summary)
        => _readingPane.DisplayedEmail is { } shown && shown.Id == summary.Id &&
           !string.IsNullOrEmpty(shown.Body);

    /// <summary>"Display Name &lt;address&gt;" → "Display Name"; falls back to the address.</summary>
    public static string DisplayName(string? from)
    {
        // Null or blank input returns an empty string.
        if (string.IsNullOrWhiteSpace(from)) return string.Empty;
        var lt = from.IndexOf('<');
        // Text before '<' with quotes trimmed, for example "\"Ann Lee\" <ann@host>" gives "Ann
        // Lee". Without '<', the whole trimmed string is used.
        var name = (lt >= 0 ? from[..lt] : from).Trim().Trim('"');
        if (name.Length > 0) return name;
        // With no name, the address inside the brackets is used, for example "<ann@host>" gives
        // "ann@host". When '>' is missing, everything after '<' is used.
        var gt = from.IndexOf('>', lt + 1);
        return (gt > lt ? from[(lt + 1)..gt] : from[(lt + 1)..]).Trim();
    }

    /// <summary>
    /// Compose To: an email address opens the composer directly with that address. A contact NAME
    /// must resolve to an address — local addresses first, then (when a directory is reachable)
    /// every address any org user publishes under that name (directory-wide). One
    /// match opens; several matches ask "which one?" instead of silently taking the first.
    /// </summary>
    private async Task ComposeToAsync(string entity, string accountId)
    {
        // Any entity containing '@' is treated as an address and skips contact lookup.
        if (entity.Contains('@'))
        {
            // Spaces are removed because spoken addresses come back from recognition with spaces
            // between their parts. The trailing "; " matches the To-line separator.
            await _nav.OpenComposerAsync(entity.Replace(" ", string.Empty) + "; ");
            StatusText = VoiceStrings.Get("ComposerOpened");
            return;
        }

        // Up to 8 local contacts come first. Directory results are appended after them, so local
        // entries win ties when duplicates are removed.
        var local = await _dataStore.GetContactsAsync(entity, 8);
        var candidates = new List<Contact>(local);
        if (_directoryApi.IsAvailable(accountId))
        {
            // Directory failures are swallowed, so a name can still resolve from local contacts
            // alone.
            try { candidates.AddRange(await _directoryApi.SearchAsync(entity, page: 1, pageSize: 25, accountId)); }
            catch { /* directory unreachable: fall back to a local-only match */ }
        }

        // Entries without an address are dropped. Addresses are de-duplicated case-insensitively,
        // keeping the first (local) entry, and at most 6 are offered. For example, 8 local plus 25
        // directory entries with 10 unique addresses yields 6 choices.
        var distinct = candidates
            .Where(c => !string.IsNullOrWhiteSpace(c.EmailAddress))
            .GroupBy(c => c.EmailAddress, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Take(6)
            .ToList();

        // Several matches always go to the picker rather than silently taking the first one.
        var contact = distinct.Count switch
        {
            0 => null,
            1 => distinct[0],
            _ => await _nav.PickContactAsync(distinct),
        };

        // An empty match list is reported before the null check, so "no contact" is distinguished
        // from a picker that was cancelled.
        if (distinct.Count == 0) { StatusText = VoiceStrings.Format("NoContactFor", entity); return; }
        if (contact == null) { StatusText = VoiceStrings.Get("Cancelled"); return; }
        // A nameless contact becomes a bare address. Otherwise the line reads "Name <address>; ", a name
        // with a comma quoted as a reply line writes it.
        var to = string.IsNullOrWhiteSpace(contact.Name)
            ? contact.EmailAddress + "; "
            : ReplyRecipients.Format(new[] { new MimeKit.MailboxAddress(contact.Name, contact.EmailAddress) }) + "; ";
        await _nav.OpenComposerAsync(to);
        StatusText = VoiceStrings.Get("ComposerOpened");
    }

    /// <summary>Start dictating into a composer — chime, then open its Body mic. The
    /// existing dictation pipeline handles listening and dropping the text in.</summary>
    private async Task StartDictationAsync(ComposeViewModel composer)
    {
        // A composer that can't dictate gets a status instead of a chime, so no listening cue is
        // given when nothing will listen.
        if (!composer.CanDictate)
        {
            StatusText = VoiceStrings.Get("DictationUnavailable");
            return;
        }
        // The chime is the same audible cue that the wake word uses.
        WakeChime?.Invoke();                       // the audible "I'm listening"
        StatusText = VoiceStrings.Get("DictatingStatus");
        await composer.StartDictationAsync();
    }

    /// <summary>Every folder under the account's node(s) in the folder list.</summary>
    private IEnumerable<Folder> FolderTree(string accountId)
        => _folders?.AccountNodes.Where(n => n.AccountId == accountId)
                .SelectMany(n => n.Folders)
           ?? Array.Empty<Folder>();

    /// <summary>Navigate to a mailbox folder from a spoken name. The folder is selected
    /// in the sidebar tree when there is one, otherwise loaded straight into the email list —
    /// navigation mirrors the mouse.</summary>
    private async Task OpenFolderAsync(string spoken, string accountId)
    {
        // Only the open-folder intent may fall back to well-known navigation. When that fallback
        // navigates, it returns null and has already set its own status.
        if (await ResolveFolderAsync(spoken, accountId, allowWellKnownNavigation: true) is not { } folder) return;
        await _nav.ShowMailViewAsync();
        if (_folders != null)
            _dispatcher.Invoke(() => _folders.SelectedFolder = folder);   // the tree selection drives the unified view
        else
            await _emailList.LoadEmailsForFolder(folder.Path ?? folder.Name, accountId);
        StatusText = VoiceStrings.Format("FolderOpened", folder.Name);
    }

    /// <summary>
    /// Resolve a spoken destination to ONE real folder from the user's tree. One match
    /// is returned directly; several ask the user to pick (the recipient-disambiguation pattern),
    /// cancellation returns null. Universal well-known names still navigate directly when
    /// <paramref name="allowWellKnownNavigation"/> is set and no concrete folder matched.
    /// </summary>
    private async Task<Folder?> ResolveFolderAsync(string spoken, string accountId, bool allowWellKnownNavigation = false)
    {
        var tree = FolderTree(accountId).ToList();
        var res = VoiceFolderResolver.Resolve(tree, spoken);

        // A single match is returned with no prompt.
        if (res.Single is { } found) return found;

        if (res.IsAmbiguous)
        {
            // The ambiguous folders are shown through the contact picker. The path, or the name
            // when there is no path, serves as the key in the address field.
            var asContacts = res.Matches
                .Select(f => new Contact { Name = f.Name, EmailAddress = f.Path ?? f.Name })
                .ToList();
            StatusText = VoiceStrings.Get("WhichFolder");
            var pick = await _nav.PickContactAsync(asContacts);
            if (pick == null) { StatusText = VoiceStrings.Get("Cancelled"); return null; }
            // The pick is mapped back to its folder by that same key.
            return res.Matches.First(f => (f.Path ?? f.Name) == pick.EmailAddress);
        }

        // No concrete folder by that name — last resort for universal names a provider may lack.
        if (VoiceFolderResolver.WellKnownKey(spoken) is { } key && allowWellKnownNavigation)
        {
            await _nav.ShowMailViewAsync();
            await _nav.NavigateAsync(key);
            StatusText = VoiceStrings.Format("FolderOpened", key);
            // Null is returned even after navigating, because no concrete folder exists for a
            // caller to act on.
            return null;
        }

        StatusText = VoiceStrings.Format("NoSuchFolder", spoken);
        await SpeakIfEnabledAsync(StatusText);
        return null;
    }

    /// <summary>Speak a yes/no question and listen for the answer (a gate
    /// between a spoken intent and a destructive action).</summary>
    private async Task<bool> ConfirmAsync(string question)
    {
        StatusText = question;
        // The question is always spoken, even with spoken responses off, because the user has to
        // hear what they are confirming.
        try { await _tts.SpeakAsync(question, VoiceLanguage.Resolve(), CancellationToken.None); } catch { }

        // The answer is captured in dictation mode, so free speech such as "yes" comes back as
        // text and isn't parsed as a command.
        var outcome = await _session.RunSessionAsync(VoiceSessionMode.Dictation);
        if (outcome == null) return false;
        TranscriptText = outcome.Transcript ?? string.Empty;
        // The result is true only for a dictated transcript that the grammar accepts as a
        // confirmation. Every other outcome counts as "no".
        return outcome.Kind == VoiceOutcomeKind.Dictation && DictationGrammar.IsConfirmation(outcome.Transcript);
    }

    /// <summary>Move the selection (by ±1) within the current list and open it.</summary>
    private async Task MoveSelectionAsync(int delta, string accountId)
    {
        await _nav.ShowMailViewAsync();
        if (_emailList.Emails.Count == 0) await _emailList.LoadEmailsForFolder("INBOX", accountId);
        var list = _emailList.Emails;

        // The position comes from the selected row, or else from the pane's email matched by Id.
        // It stays -1 when neither is found.
        int idx = _emailList.SelectedSummary is { } sel ? list.IndexOf(sel) : -1;
        if (idx < 0 && _readingPane.DisplayedEmail is { } shown)
            idx = list.ToList().FindIndex(s => s.Id == shown.Id);
        // The target is clamped to the list bounds. For example, with no position and next, -1 + 1
        // gives 0. At the last row, next stays on the last row, and Math.Max keeps the range valid
        // for an empty list.
        int target = Math.Clamp(idx + delta, 0, Math.Max(0, list.Count - 1));
        // An empty list is checked here, before indexing.
        if (list.Count == 0) { StatusText = VoiceStrings.Get("NoEmailsHere"); return; }

        var item = list[target];
        _dispatcher.Invoke(() => _emailList.SelectedSummary = item);   // see OpenAndSpeakAsync
        await _nav.OpenEmailAsync(item);
    }

    /// <summary>Read the open email back aloud.</summary>
    private async Task ReadOpenEmailAsync()
    {
        var open = _readingPane.DisplayedEmail;
        if (open == null && _emailList.SelectedSummary != null)
        {
            // Selection now loads the body in place — wait briefly for it to render.
            _dispatcher.Invoke(() => _emailList.SelectedSummary = _emailList.SelectedSummary);
            // This waits up to about 3 s for a non-empty body. The pane's email is read again
            // afterwards, because it may still be null.
            for (int i = 0; i < 30 && string.IsNullOrEmpty(_readingPane.DisplayedEmail?.Body); i++)
                await Task.Delay(100);
            open = _readingPane.DisplayedEmail;
        }
        if (open == null) { StatusText = VoiceStrings.Get("NothingOpen"); await SpeakIfEnabledAsync(StatusText); return; }

        var text = VoiceStrings.Format("EmailFromSubject", open.From, open.Subject);
        var body = open.Body ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(body))
        {
            // Keep it short: a limited number of sentences, not the whole email.
            var plain = HtmlToSpokenText(body, maxSentences: 12);
            if (plain.Length > 0) text += " " + plain;
        }
        // Read-back speech plays even when spoken responses are off, because reading aloud is the
        // request itself.
        StatusText = VoiceStrings.Get("ReadingBack");
        try { await _tts.SpeakAsync(text, VoiceLanguage.Resolve(), CancellationToken.None); } catch { }
        // The status is cleared once speaking ends or fails.
        StatusText = string.Empty;
    }

    /// <summary>Summarise the open email via the existing AI summary and read it back.</summary>
    private async Task SummarizeOpenEmailAsync()
    {
        if (_readingPane.DisplayedEmail == null)
        { StatusText = VoiceStrings.Get("NothingOpen"); await SpeakIfEnabledAsync(StatusText); return; }

        StatusText = VoiceStrings.Get("Summarizing");
        var before = _readingPane.AiSummary ?? string.Empty;
        _readingPane.SummarizeCommand.Execute(null);

        // The summary command fills AiSummary asynchronously — wait briefly for it.
        // This waits up to about 15 s (150 × 100 ms) for a non-empty summary that differs from the
        // earlier one, or returns at once when a summary was already shown.
        for (int i = 0; i < 150; i++)
        {
            await Task.Delay(100);
            var cur = _readingPane.AiSummary ?? string.Empty;
            if (cur.Length > 0 && (cur != before || before.Length > 0)) break;
        }
        var summary = _readingPane.AiSummary ?? string.Empty;
        // A summary that is empty after the wait is reported as a failure.
        if (summary.Length == 0)
        { StatusText = VoiceStrings.Get("SummaryFailed"); await SpeakIfEnabledAsync(StatusText); return; }

        StatusText = summary;
        // The summary is passed through the HTML stripper and capped at 8 sentences before it is
        // spoken.
        try { await _tts.SpeakAsync(HtmlToSpokenText(summary, 8), VoiceLanguage.Resolve(), CancellationToken.None); } catch { }
    }

    /// <summary>Search emails by a built filter and show the results in the email list.</summary>
    private async Task SearchAsync(SearchFilter filter, string label, string accountId)
    {
        var results = await _dataStore.SearchEmailsAdvancedAsync(filter, accountId);
        await _nav.ShowMailViewAsync();
        _emailList.LoadSearchResults(results, label);
        StatusText = results.Count == 0
            ? VoiceStrings.Format("NoResults", label)
            : VoiceStrings.Format("SearchResults", results.Count, label);
    }

    /// <summary>During an open overlay (Reply/Forward), fill its To line from a spoken name or
    /// address.</summary>
    private async Task AddressActiveComposerAsync(string entity, string accountId)
    {
        ComposeViewModel? composer = null;
        // This waits up to about 3 s for the reply or forward overlay's composer to appear.
        for (int i = 0; i < 30 && composer == null; i++)
        {
            composer = _nav.ActiveComposer;
            if (composer == null) await Task.Delay(100);
        }
        if (composer == null) return;   // the overlay failed to open — nothing to address

        if (entity.Contains('@'))
        {
            // An address fills the To line with spaces removed, the same way as in compose.
            _dispatcher.Invoke(() => composer.To = entity.Replace(" ", string.Empty) + "; ");
            return;
        }

        // This is the same local-then-directory lookup, de-duplication and 6-choice cap as in
        // compose.
        var local = await _dataStore.GetContactsAsync(entity, 8);
        var candidates = new List<Contact>(local);
        if (_directoryApi.IsAvailable(accountId))
        {
            try { candidates.AddRange(await _directoryApi.SearchAsync(entity, page: 1, pageSize: 25, accountId)); }
            catch { }
        }
        var distinct = candidates
            .Where(c => !string.IsNullOrWhiteSpace(c.EmailAddress))
            .GroupBy(c => c.EmailAddress, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Take(6)
            .ToList();
        var contact = distinct.Count switch { 0 => null, 1 => distinct[0], _ => await _nav.PickContactAsync(distinct) };
        if (contact == null)
        {
            // No matches and a cancelled pick share the null result. The list size tells them
            // apart.
            StatusText = distinct.Count == 0 ? VoiceStrings.Format("NoContactFor", entity) : VoiceStrings.Get("Cancelled");
            return;
        }
        var to = string.IsNullOrWhiteSpace(contact.Name)
            ? contact.EmailAddress + "; "
            : ReplyRecipients.Format(new[] { new MimeKit.MailboxAddress(contact.Name, contact.EmailAddress) }) + "; ";
        // The To line is written on the dispatcher because the composer is UI-bound.
        _dispatcher.Invoke(() => composer.To = to);
    }

    // ---- pure, testable helpers ------------------------------------------------------------

    /// <summary>The recognized intent, spoken for the "Understood as" confirmation.</summary>
    internal static string DescribeIntent(VoiceIntent intent) => intent.Kind switch
    {
        VoiceIntentKind.OpenInbox => "open inbox",
        VoiceIntentKind.ShowUnread => "show unread",
        VoiceIntentKind.ReadLatest => "read the latest email",
        VoiceIntentKind.SearchFromSender => "search emails from " + intent.Entity,
        VoiceIntentKind.ComposeTo => "compose an email to " + intent.Entity,
        VoiceIntentKind.ComposeAndDictate => "compose an email to " + intent.Entity + " and dictate",
        VoiceIntentKind.Reply => "reply",
        VoiceIntentKind.MarkRead => "mark as read",
        VoiceIntentKind.MarkUnread => "mark as unread",
        VoiceIntentKind.Delete => "delete this email",
        VoiceIntentKind.Briefing => "today's briefing",
        VoiceIntentKind.Help => "help",
        VoiceIntentKind.Dictate => "dictate",
        VoiceIntentKind.OpenFolder => "open " + intent.Entity,
        VoiceIntentKind.OpenCalendar => "open calendar",
        VoiceIntentKind.OpenContacts => "open contacts",
        VoiceIntentKind.OpenSettings => "open settings",
        VoiceIntentKind.OpenVault => "open the vault",
        VoiceIntentKind.Refresh => "refresh",
        VoiceIntentKind.NextEmail => "next email",
        VoiceIntentKind.PreviousEmail => "previous email",
        VoiceIntentKind.ReadThis => "read this email",
        VoiceIntentKind.Summarize => "summarise this email",
        VoiceIntentKind.CloseEmail => "close",
        VoiceIntentKind.ReplyAll => "reply all",
        VoiceIntentKind.Forward => intent.Entity == null ? "forward" : "forward to " + intent.Entity,
        VoiceIntentKind.Archive => "archive",
        VoiceIntentKind.MarkSpam => "mark as spam",
        VoiceIntentKind.MoveTo => "move to " + intent.Entity,
        VoiceIntentKind.SearchSubject => "search subject " + intent.Entity,
        VoiceIntentKind.SearchKeyword => "search for " + intent.Entity,
        VoiceIntentKind.ShowAttachments => "show emails with attachments",
        VoiceIntentKind.ShowImportant => "show important emails",
        VoiceIntentKind.NextPage => "show more",
        VoiceIntentKind.PreviousPage => "show newer",
        VoiceIntentKind.ReplyAndDictate => "reply and dictate",
        VoiceIntentKind.OpenEmail =>
            VoiceOrdinal.TryParse(intent.Entity, out var n) ? $"open email number {n}" : "open the email from " + intent.Entity,
        _ => intent.Kind.ToString(),
    };

    /// <summary>A concise spoken/shown summary of what you can say, in the active voice language.</summary>
    internal static string HelpText(string voiceLanguage) => voiceLanguage switch
    {
        "hi-IN" => "आप कह सकते हैं: इनबॉक्स, सेंट या कोई भी फ़ोल्डर खोलो; नए या ज़रूरी मेल दिखाओ; " +
                   "सबसे नया मेल पढ़ो, अगला या पिछला; चौथा मेल या रवि का मेल खोलो; इसे पढ़ो या इसका सारांश दो; " +
                   "रवि के मेल ढूंढो, विषय या शब्द से खोजो; रवि को मेल लिखो, जवाब दो, सबको जवाब दो, आगे भेजो; " +
                   "आर्काइव करो, फ़ोल्डर में डालो, स्पैम मार्क करो, डिलीट करो; कैलेंडर या संपर्क खोलो; क्या नया है; " +
                   "और लिखो — बोलकर मेल लिखने के लिए।",
        "mr-IN" => "तुम्ही म्हणू शकता: इनबॉक्स, सेंट किंवा कोणतंही फोल्डर उघड; नवीन किंवा महत्त्वाचे मेल दाखव; " +
                   "शेवटचा मेल वाच, पुढचा किंवा मागचा; चौथा मेल किंवा रविचा मेल उघड; हा वाच किंवा याचा सारांश सांग; " +
                   "रविचे मेल शोध, विषयाने किंवा शब्दाने शोध; रविला मेल लिही, उत्तर दे, सर्वांना उत्तर दे, पुढे पाठव; " +
                   "आर्काइव्ह कर, फोल्डरमध्ये टाक, स्पॅम कर, डिलीट कर; कॅलेंडर किंवा संपर्क उघड; काय नवीन आहे; " +
                   "आणि लिही — बोलून मेल लिहिण्यासाठी.",
        // Any other voice language falls back to English.
        _ => "You can say: open inbox, sent or any folder; show unread or important mail; read the latest, " +
             "next or previous email; open the fourth email or the email from Ravi; read this or summarise this; " +
             "find emails from Ravi, by subject or by keyword; compose to Ravi, reply, reply all, forward; " +
             "archive, move to a folder, mark as spam, delete; open calendar or contacts; what's new today; " +
             "and dictate — to write an email by voice.",
    };

    /// <summary>Speak a short confirmation/question when spoken responses are enabled (best-effort).</summary>
    private async Task SpeakIfEnabledAsync(string text)
    {
        // With spoken responses off, nothing is spoken. Speech failures are ignored, so a failed
        // speech engine never aborts a command.
        if (!UserSettingsStore.GetVoiceSpokenResponses()) return;
        try { await _tts.SpeakAsync(text, VoiceLanguage.Resolve(), CancellationToken.None); } catch { }
    }

    /// <summary>Strips HTML to plain, speakable text and keeps the first N sentences.</summary>
    internal static string HtmlToSpokenText(string html, int maxSentences)
    {
        var doc = new HtmlAgilityPack.HtmlDocument();
        doc.LoadHtml(html);
        // InnerText keeps entities encoded, so decoding happens as a separate step afterwards.
        var text = doc.DocumentNode.InnerText;
        text = WebUtility.HtmlDecode(text);
        // Runs of whitespace, including newlines from the markup, collapse to single spaces.
        text = Regex.Replace(text, @"\s+", " ").Trim();
        if (text.Length == 0) return string.Empty;

        // Text is split after '.', '!', '?' or '।' followed by whitespace. The lookbehind keeps
        // each mark on its sentence. For example, "Hi. Bye!" gives ["Hi.", "Bye!"].
        var sentences = Regex.Split(text, @"(?<=[.!?।])\s+");
        var kept = string.Join(" ", sentences.Take(maxSentences)).Trim();
        // The suffix is added only when sentences were actually dropped. For example, 10 sentences
        // with a cap of 6 keeps 6 and adds the note.
        if (sentences.Length > maxSentences) kept += " … The rest is on screen.";
        return kept;
    }
}
