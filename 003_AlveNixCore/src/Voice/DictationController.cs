/*
 * Runs dictation as a background loop of voice sessions and turns each transcript into an edit of
 * a compose target. Each segment is classified by DictationGrammar, then appended as text, applied
 * as a paragraph break, undo, subject, rewrite, read-back or confirmed send, or used to end the
 * loop. StartAsync creates the cancellation source and loop task, and StopAsync cancels and awaits
 * them; closing the target also calls StopAsync. A static counter shared by all instances tracks
 * how many loops are live. Body changes and property notifications go through the dispatcher
 * because the loop runs on a pool thread.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AlveNix.Core.Interfaces;

namespace AlveNix.Core.Voice;

public sealed class DictationController : INotifyPropertyChanged
{
    /// <summary>
    /// A null outcome makes the loop wait 150 ms and call the runner again. Any other outcome is
    /// dispatched by its Kind.
    /// </summary>
    public delegate Task<VoiceSessionOutcome?> SessionRunner(VoiceSessionMode mode, CancellationToken ct);

    /// <summary>
    /// Counts consecutive NoSpeech outcomes. The counter resets on every Dictation outcome, so only
    /// two silent sessions in a row end the loop.
    /// </summary>
    public const int SilentSessionsBeforeStop = 2;

    /// <summary>
    /// Read-back speaks only the first 1500 characters of the body.
    /// </summary>
    private const int ReadBackMaxChars = 1500;

    /// <summary>
    /// Shared by every instance. StartAsync increments it and the loop's finally block decrements
    /// it, so it counts live loops across all compose targets.
    /// </summary>
    private static int _active;

    public static bool IsAnyRunning => Volatile.Read(ref _active) > 0;

    /// <summary>
    /// Raised after both the increment and the decrement, so listeners can re-read IsAnyRunning.
    /// </summary>
    public static event Action? ActiveChanged;

    private readonly SessionRunner _run;
    private readonly IComposeVoiceTarget _target;
    private readonly ITextToSpeechService _tts;
    private readonly IDispatcherService _dispatcher;
    private readonly ILoggerService? _logger;
    /// <summary>
    /// The default reads the user setting on each send command, so changing the setting takes
    /// effect mid-dictation.
    /// </summary>
    private readonly Func<bool> _sendAllowed;
    private readonly Action<TimeSpan>? _applyPause;
    /// <summary>
    /// Read once per loop start and converted to a TimeSpan for _applyPause.
    /// </summary>
    private readonly Func<double> _pauseSeconds;

    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <summary>
    /// Each entry holds the body as it was before an append or a successful rewrite. Undo pops the
    /// newest entry and restores that text, so undos peel back changes in reverse order.
    /// </summary>
    private readonly Stack<(DictationControlKind kind, string before)> _history = new();

    /// <summary>
    /// Set by a new-paragraph command and consumed by the next AppendText. A paragraph command with
    /// no text after it therefore changes nothing.
    /// </summary>
    private bool _pendingParagraph;
    private bool _isRunning;
    private string _statusText = string.Empty;
    private string _lastSegment = string.Empty;
    private double _audioSeconds;

    public DictationController(
        SessionRunner run,
        IComposeVoiceTarget target,
        ITextToSpeechService tts,
        IDispatcherService dispatcher,
        ILoggerService? logger = null,
        Func<bool>? sendAllowed = null,
        Func<double>? pauseSeconds = null,
        Action<TimeSpan>? applyPause = null)
    {
        _run = run;
        _target = target;
        _tts = tts;
        _dispatcher = dispatcher;
        _logger = logger;
        _sendAllowed = sendAllowed ?? AlveNix.Core.Services.UserSettingsStore.GetVoiceSendEnabled;
        _pauseSeconds = pauseSeconds ?? AlveNix.Core.Services.UserSettingsStore.GetDictationPauseSeconds;
        _applyPause = applyPause;
        // The returned task is discarded because the Closed event handler cannot await.
        _target.Closed += () => _ = StopAsync();
    }

    /// <summary>
    /// Wires the controller to a session manager. The pause callback writes the session's silence
    /// timeout before the loop starts listening.
    /// </summary>
    public static DictationController Create(
        VoiceSessionManager session,
        IComposeVoiceTarget target,
        ITextToSpeechService tts,
        IDispatcherService dispatcher,
        ILoggerService? logger = null) =>
        new(session.RunSessionAsync, target, tts, dispatcher, logger,
            applyPause: pause => session.DictationSilenceTimeout = pause);

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsRunning
    {
        get => _isRunning;
        private set => Set(ref _isRunning, value);
    }

    public string? LastError { get; private set; }

    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    public string LastSegment
    {
        get => _lastSegment;
        private set => Set(ref _lastSegment, value);
    }

    public double AudioSeconds
    {
        get => _audioSeconds;
        // MinutesText is derived from this value, so its change is raised as well.
        private set { Set(ref _audioSeconds, value); Raise(nameof(MinutesText)); }
    }

    /// <summary>
    /// For example, 90 seconds gives "1.5 min", and 45.7 seconds gives "45 s" because the cast
    /// truncates.
    /// </summary>
    public string MinutesText => _audioSeconds >= 60
        ? $"{_audioSeconds / 60:0.0} min"
        : $"{(int)_audioSeconds} s";

    public event Action? Stopped;

    public Task StartAsync()
    {
        // A start call is ignored while a loop is still running. After the loop completes, a new
        // source and loop are created.
        if (_loop is { IsCompleted: false })
            return Task.CompletedTask;

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // The counter is incremented before the loop is scheduled, so IsAnyRunning is already true
        // when StartAsync returns.
        Interlocked.Increment(ref _active);
        ActiveChanged?.Invoke();
        IsRunning = true;
        // The loop runs on the thread pool, so the caller gets control back at once.
        _loop = Task.Run(() => RunLoopAsync(ct));
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        // The fields are copied before use. Before the first start there is nothing to cancel and
        // the method returns at once.
        var cts = _cts;
        var loop = _loop;
        if (cts == null || loop == null)
            return;

        cts.Cancel();
        // The loop normally ends without throwing because it catches its own exceptions. Awaiting
        // it here means the caller resumes only after the finally cleanup has run.
        try { await loop; } catch { }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        int silentSessions = 0;
        try
        {
            // The silence timeout is pushed to the session before any session runs.
            _applyPause?.Invoke(TimeSpan.FromSeconds(_pauseSeconds()));
            SetStatus(VoiceStrings.Get("ListeningSayStop"));

            while (!ct.IsCancellationRequested)
            {
                var outcome = await _run(VoiceSessionMode.Dictation, ct);
                if (outcome == null)
                {
                    // The delay takes the token, so cancellation during the wait throws
                    // OperationCanceledException, which ends the loop quietly.
                    await Task.Delay(150, ct);
                    continue;
                }

                switch (outcome.Kind)
                {
                    case VoiceOutcomeKind.NoSpeech:
                        // With a limit of 2, the first silent session only updates the status. The
                        // second consecutive one announces the stop and leaves the loop.
                        if (++silentSessions >= SilentSessionsBeforeStop)
                        {
                            await SpeakAsync(VoiceStrings.Get("StoppedDictating"));
                            return;
                        }
                        SetStatus(VoiceStrings.Get("StillListening"));
                        break;

                    case VoiceOutcomeKind.Cancelled:
                        return;

                    case VoiceOutcomeKind.Failed:
                        await SpeakAsync(outcome.Message ?? "Voice is unavailable right now.");
                        return;

                    case VoiceOutcomeKind.Dictation:
                        silentSessions = 0;
                        AudioSeconds += outcome.AudioSeconds;
                        // HandleSegmentAsync returns false for stop commands and after a
                        // successful send, which ends the loop.
                        if (!await HandleSegmentAsync(outcome.Transcript ?? string.Empty, ct))
                            return;
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The full exception text is kept for inspection, while the log gets only the type
            // name.
            LastError = ex.ToString();
            _logger?.LogWarning("[Dictation] loop failed: " + ex.GetType().Name);
        }
        finally
        {
            // This block runs on every exit: a normal return, a cancellation or a failure. It
            // balances the increment in StartAsync and clears the running state before Stopped
            // fires.
            Interlocked.Decrement(ref _active);
            IsRunning = false;
            SetStatus(string.Empty);
            ActiveChanged?.Invoke();
            Stopped?.Invoke();
        }
    }

    /// <summary>
    /// Returns true to keep listening and false to end dictation. Body edits are made through
    /// AppendText and Undo so the history stack stays consistent.
    /// </summary>
    private async Task<bool> HandleSegmentAsync(string transcript, CancellationToken ct)
    {
        var control = DictationGrammar.Parse(transcript);
        LastSegment = transcript;

        switch (control.Kind)
        {
            case DictationControlKind.Text:
                // An addressed segment that contains only the name parses to empty text and is not
                // appended.
                if (control.Text.Length > 0)
                    AppendText(control.Text);
                SetStatus(VoiceStrings.Get("Listening"));
                return true;

            case DictationControlKind.NewParagraph:
                _pendingParagraph = true;
                return true;

            case DictationControlKind.Undo:
                Undo();
                await SpeakAsync(VoiceStrings.Get("Undone"));
                return true;

            case DictationControlKind.Subject:
                _dispatcher.Invoke(() => _target.Subject = control.Text);
                await SpeakAsync(VoiceStrings.Get("SubjectSet"));
                return true;

            case DictationControlKind.Purify:
            case DictationControlKind.Professional:
                // The body is captured before the rewrite. It is pushed to history only if the
                // rewrite succeeds, so undo can restore the earlier wording.
                var before = _target.Body;
                if (string.IsNullOrWhiteSpace(before))
                {
                    await SpeakAsync(VoiceStrings.Get("NothingToPurify"));
                    return true;
                }

                SetStatus(VoiceStrings.Get(control.Kind == DictationControlKind.Professional
                    ? "MakingProfessional" : "Purifying"));
                bool ok = false;
                // A cancellation is rethrown so the loop ends. Any other failure is logged and
                // leaves ok false, which reports the rewrite as failed.
                try { ok = await _target.PurifyAsync(control.Kind == DictationControlKind.Professional, ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { _logger?.LogWarning("[Dictation] purify failed: " + ex.GetType().Name); }

                if (ok)
                {
                    _history.Push((control.Kind, before));
                    await SpeakAsync(VoiceStrings.Get("PurifyDone"));
                }
                else
                {
                    await SpeakAsync(VoiceStrings.Get("PurifyFailed"));
                }
                SetStatus(VoiceStrings.Get("Listening"));
                return true;

            case DictationControlKind.ReadBack:
                var text = _target.Body;
                if (string.IsNullOrWhiteSpace(text))
                {
                    await SpeakAsync(VoiceStrings.Get("MessageEmpty"));
                    return true;
                }
                if (text.Length > ReadBackMaxChars)
                    text = text[..ReadBackMaxChars];
                SetStatus(VoiceStrings.Get("ReadingBack"));
                await SpeakAsync(text);
                SetStatus(VoiceStrings.Get("Listening"));
                return true;

            case DictationControlKind.Send:
                // When voice sending is turned off, the command is refused but dictation
                // continues.
                if (!_sendAllowed())
                {
                    await SpeakAsync(VoiceStrings.Get("VoiceSendOff"));
                    return true;
                }
                var subject = string.IsNullOrWhiteSpace(_target.Subject)
                    ? VoiceStrings.Get("NoSubject") : _target.Subject;
                await SpeakAsync(VoiceStrings.Format("SendConfirmQuestion",
                    SpokenRecipient(_target.To), subject));
                SetStatus(VoiceStrings.Get("SayYesToSend"));
                // A second session captures the yes/no answer. Its audio time is counted only when
                // it produced a Dictation outcome.
                var answer = await _run(VoiceSessionMode.Dictation, ct);
                if (answer?.Kind == VoiceOutcomeKind.Dictation)
                    AudioSeconds += answer.AudioSeconds;
                // Any other answer keeps the message unsent and dictation running: null, silence,
                // cancellation, failure or a non-confirming phrase.
                if (answer?.Kind == VoiceOutcomeKind.Dictation &&
                    DictationGrammar.IsConfirmation(answer.Transcript))
                {
                    LastSegment = answer.Transcript ?? string.Empty;
                    var sent = await _target.SendByVoiceAsync();
                    await SpeakAsync(VoiceStrings.Get(sent ? "Sent" : "CouldntSend"));
                    // A successful send ends dictation. A failed send keeps listening so the user
                    // can try again.
                    return !sent;
                }
                await SpeakAsync(VoiceStrings.Get("NotSent"));
                SetStatus(VoiceStrings.Get("Listening"));
                return true;

            case DictationControlKind.Stop:
                await SpeakAsync(VoiceStrings.Get("StoppedDictating"));
                return false;

            case DictationControlKind.TextThenStop:
                if (control.Text.Length > 0)
                    AppendText(control.Text);
                await SpeakAsync(VoiceStrings.Get("StoppedDictating"));
                return false;
        }
        // Any kind not handled above keeps the loop running.
        return true;
    }

    /// <summary>
    /// Runs on the dispatcher. It snapshots the body for undo and joins the new text with a
    /// separator. Examples: empty body and "Hi" gives "Hi"; "Hi" and "there" gives "Hi there"; with
    /// a paragraph pending it gives "Hi\n\nthere"; a body ending in a newline gets no added space.
    /// </summary>
    private void AppendText(string text) =>
        _dispatcher.Invoke(() =>
        {
            var before = _target.Body ?? string.Empty;
            _history.Push((DictationControlKind.Text, before));

            string sep = before.Length == 0 ? string.Empty
                : _pendingParagraph ? "\n\n"
                : before.EndsWith('\n') ? string.Empty
                : " ";
            _pendingParagraph = false;
            _target.Body = before + sep + text;
        });

    private void Undo()
    {
        // An undo with no recorded change does nothing, but the caller still speaks the "Undone"
        // confirmation.
        if (_history.Count == 0)
            return;

        var (_, before) = _history.Pop();
        _dispatcher.Invoke(() => _target.Body = before);
    }

    private async Task SpeakAsync(string text)
    {
        // Speech failures are swallowed so a text-to-speech error cannot end dictation.
        try { await _tts.SpeakAsync(text, VoiceLanguage.Resolve()); }
        catch { }
    }

    /// <summary>
    /// Splits the recipient field on ';' and ',' and keeps the display name before any '&lt;', with
    /// surrounding quotes removed. An entry that starts with '&lt;' or has no '&lt;' is kept whole.
    /// The names are joined with " and ". An empty or whitespace field gives the "Nobody" string.
    /// </summary>
    public static string SpokenRecipient(string? to)
    {
        if (string.IsNullOrWhiteSpace(to))
            return VoiceStrings.Get("Nobody");

        var parts = to.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                      .Select(p => p.Trim())
                      .Where(p => p.Length > 0)
                      .Select(p =>
                      {
                          int i = p.IndexOf('<');
                          return i > 0 ? p[..i].Trim().Trim('"') : p;
                      })
                      .ToList();
        return parts.Count == 0 ? VoiceStrings.Get("Nobody") : string.Join(" and ", parts);
    }

    private void SetStatus(string text) => StatusText = text;

    /// <summary>
    /// Equal values are ignored, so no change event fires. CallerMemberName supplies the property
    /// name.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        Raise(name);
    }

    /// <summary>
    /// The event is raised on the dispatcher, so bound handlers run there even though the loop
    /// calls from a pool thread.
    /// </summary>
    private void Raise(string? name) => _dispatcher.Invoke(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));
}
