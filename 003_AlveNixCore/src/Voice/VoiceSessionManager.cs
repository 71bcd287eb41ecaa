/*
 * VoiceSessionManager runs one voice session at a time. It checks microphone permission, then
 * buffers 16 kHz samples while the activity detector decides when to stop. It encodes the buffer
 * as WAV and transcribes it, then returns either the dictated text or the transcript resolved into
 * a command intent. _running and _sessionCts are shared between RunSessionAsync, IsRunning and
 * CancelSession, so cancellation reaches a session only while it runs. A session that starts
 * raises Listening, then Processing once audio is captured, and ends with Idle; most failures come
 * back as a VoiceSessionOutcome rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Telnotor.Logging;

namespace AlveNix.Core.Voice;

public sealed class VoiceSessionManager
{
    private readonly IVoiceAudioCapture _capture;
    private readonly IVoiceActivityDetector _vad;
    private readonly ISpeechToTextProvider _stt;
    private readonly ILlmIntentFallback? _intentFallback;
    /// <summary>
    /// Holds the running session's linked source so CancelSession can stop it from another thread;
    /// it is null between sessions, which makes CancelSession a no-op then.
    /// </summary>
    private CancellationTokenSource? _sessionCts;
    /// <summary>
    /// 1 while a session is in progress and 0 otherwise; it changes only through Interlocked and
    /// Volatile, so one concurrent caller wins.
    /// </summary>
    private int _running;

    public VoiceSessionManager(
        IVoiceAudioCapture capture,
        IVoiceActivityDetector vad,
        ISpeechToTextProvider stt,
        ILlmIntentFallback? intentFallback = null)
    {
        _capture = capture;
        _vad = vad;
        _stt = stt;
        _intentFallback = intentFallback;
        // Command mode stops after 1.5 s of trailing silence or 15 s of audio, dictation tolerates
        // 2 s pauses and 45 s clips, and both give up after 6 s without speech.
        SilenceTimeout = TimeSpan.FromSeconds(1.5);
        DictationSilenceTimeout = TimeSpan.FromSeconds(2.0);
        DictationMaxClipDuration = TimeSpan.FromSeconds(45);
        MaxClipDuration = TimeSpan.FromSeconds(15);
        NoSpeechTimeout = TimeSpan.FromSeconds(6);
    }

    public TimeSpan SilenceTimeout { get; set; }
    public TimeSpan DictationSilenceTimeout { get; set; }
    public TimeSpan DictationMaxClipDuration { get; set; }

    /// <summary>
    /// Connected account id — used to scope the optional LLM intent fallback.
    /// </summary>
    public string? AccountId { get; set; }
    public TimeSpan MaxClipDuration { get; set; }
    public TimeSpan NoSpeechTimeout { get; set; }

    /// <summary>
    /// Optional transcription hint — the first-locale BCP-47 tag, e.g. "hi-IN".
    /// </summary>
    public string? PreferredLanguage { get; set; }

    /// <summary>Raised on the worker thread. Consumer routes to UI as needed.</summary>
    public event Action<VoiceSessionState>? StateChanged;

    public bool IsRunning => Volatile.Read(ref _running) == 1;

    public void CancelSession() => _sessionCts?.Cancel();

    public Task<VoiceSessionOutcome> RunSessionAsync(CancellationToken ct = default) =>
        RunSessionAsync(VoiceSessionMode.Command, ct);

    public async Task<VoiceSessionOutcome> RunSessionAsync(VoiceSessionMode mode, CancellationToken ct = default)
    {
        // A call that arrives while another session runs gets null instead of an outcome, so
        // callers must handle null.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return null!;

        // Linking to the caller's token lets either the caller or CancelSession end the session;
        // the source is disposed when the session ends.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            _sessionCts = cts;
            return await RunCoreAsync(mode, cts.Token).ConfigureAwait(false);
        }
        finally
        {
            // Cleared before _running returns to 0, so this cleanup cannot overwrite the source of
            // a session that starts next.
            _sessionCts = null;
            Volatile.Write(ref _running, 0);
            StateChanged?.Invoke(VoiceSessionState.Idle);
        }
    }

    private async Task<VoiceSessionOutcome> RunCoreAsync(VoiceSessionMode mode, CancellationToken ct)
    {
        bool dictation = mode == VoiceSessionMode.Dictation;
        TimeSpan silenceTimeout = dictation ? DictationSilenceTimeout : SilenceTimeout;
        TimeSpan maxClipDuration = dictation ? DictationMaxClipDuration : MaxClipDuration;

        if (!await _capture.EnsurePermissionAsync().ConfigureAwait(false))
            return new VoiceSessionOutcome(VoiceOutcomeKind.Failed, null, null, null, VoiceFailureReason.Unavailable, "Microphone permission is required for voice commands.", false, 0);

        // The cap in 16 kHz samples, for example 15 s × 16000 = 240000 for commands or 45 s ×
        // 16000 = 720000 for dictation.
        int maxSamples = (int)(maxClipDuration.TotalSeconds * 16000d);
        var captured = new List<short>(maxSamples);
        // Completes with true for speech followed by silence or a full buffer, false for no
        // speech, or is cancelled through ct; asynchronous continuations keep the awaiting code
        // out of the callback that holds gate.
        var stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Serialises the capture callback with the later read of captured.
        object gate = new();

        await Task.Run(_vad.Reset).ConfigureAwait(false);
        StateChanged?.Invoke(VoiceSessionState.Listening);

        try
        {
            await _capture.StartAsync(chunk =>
            {
                lock (gate)
                {
                    // Chunks that arrive after the stop decision are dropped, so the clip holds
                    // only what the detector judged.
                    if (stopped.Task.IsCompleted) return;
                    // Clamps to the remaining capacity: with 100 samples left and a 320-sample
                    // chunk, only the first 100 are stored and given to the detector, which makes
                    // overCap true.
                    int room = Math.Min(maxSamples - captured.Count, chunk.Count);
                    for (int i = 0; i < room; i++)
                        captured.Add(chunk[i]);

                    VadSnapshot snap = _vad.Process(chunk.AsSpan(0, room));

                    bool overCap = captured.Count >= maxSamples;
                    bool qualifyCutoff = snap.SpeechDetected
                        && snap.TrailingSilence >= silenceTimeout;
                    bool noSpeech = !snap.SpeechDetected
                        && snap.TotalAudio >= NoSpeechTimeout;

                    // The cap is checked before the no-speech test, so a full buffer is
                    // transcribed even if no speech was detected.
                    if (overCap || qualifyCutoff)
                    {
                        stopped.TrySetResult(true);
                    }
                    else if (noSpeech)
                    {
                        stopped.TrySetResult(false);
                    }
                }
            }, ct).ConfigureAwait(false);

            // Cancelling the token faults the wait, which becomes a Cancelled outcome; a token
            // that is already cancelled runs this callback at once.
            using var deadline = ct.Register(() => stopped.TrySetCanceled(ct));

            bool heldSpeech;
            try
            {
                heldSpeech = await stopped.Task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return new VoiceSessionOutcome(VoiceOutcomeKind.Cancelled);
            }

            if (!heldSpeech)
            {
                return new VoiceSessionOutcome(VoiceOutcomeKind.NoSpeech, null, null, null, null, "I didn't hear anything.", false, 0);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures while starting capture become Unavailable; cancellation during StartAsync
            // is not caught here and propagates out of the method.
            return new VoiceSessionOutcome(VoiceOutcomeKind.Failed, null, null, null, VoiceFailureReason.Unavailable, $"The microphone could not be started. ({ex.GetType().Name})", false, 0);
        }
        finally
        {
            // Swallow stop errors — if capture never started, StopAsync may throw and
            // would otherwise mask the outcome we're about to return.
            try { await _capture.StopAsync().ConfigureAwait(false); } catch { }
        }

        StateChanged?.Invoke(VoiceSessionState.Processing);

        byte[] wav;
        double heldSeconds;
        // Locked because a late capture callback could still touch captured; heldSeconds is the
        // sample count divided by 16000, so 48000 samples give 3.0 s.
        lock (gate)
        {
            wav = WavEncoder.Encode(captured.ToArray());
            heldSeconds = captured.Count / 16000d;
        }

        // Diagnostic, off by default: TELNOTOR_VOICE_DIAG_DIR=<dir> keeps each processed
        // clip + transcript for debugging.
        string? diagPath = null;
        string? voiceDiagDir = Environment.GetEnvironmentVariable("TELNOTOR_VOICE_DIAG_DIR");
        if (!string.IsNullOrEmpty(voiceDiagDir))
        {
            try
            {
                System.IO.Directory.CreateDirectory(voiceDiagDir);
                diagPath = System.IO.Path.Combine(voiceDiagDir,
                    $"ptt_{System.DateTime.Now:yyyyMMdd_HHmmss}.wav");
                System.IO.File.WriteAllBytes(diagPath, wav);
            }
            catch { diagPath = null; }
        }

        SttResult stt;
        try
        {
            // Each request gets a fresh GUID, and a reported language updates LastDetected, so
            // VoiceLanguage.Resolve follows the language the user spoke.
            stt = await _stt.TranscribeAsync(wav, PreferredLanguage,
                Guid.NewGuid().ToString("N"),
                VoiceSttMode.Transcribe, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(stt.Language))
                VoiceLanguage.LastDetected = stt.Language;
            if (diagPath is not null)
            {
                try
                {
                    System.IO.File.WriteAllText(System.IO.Path.ChangeExtension(diagPath, ".txt"),
                        stt.Language + "\n" + stt.Transcript);
                }
                catch { }
            }
        }
        catch (OperationCanceledException)
        {
            return new VoiceSessionOutcome(VoiceOutcomeKind.Cancelled);
        }
        catch (VoiceUnavailableException ex)
        {
            return new VoiceSessionOutcome(VoiceOutcomeKind.Failed, null, null, null, ex.Reason, ex.Message, false, 0);
        }

        if (string.IsNullOrWhiteSpace(stt.Transcript))
        {
            // A blank transcript becomes NotUnderstood with empty text, in both modes.
            return new VoiceSessionOutcome(VoiceOutcomeKind.NotUnderstood, string.Empty, null, stt.Language);
        }

        if (dictation)
        {
            return new VoiceSessionOutcome(VoiceOutcomeKind.Dictation, stt.Transcript, null, stt.Language, null, null, false, heldSeconds);
        }

        (VoiceIntent intent, bool usedLlm) = await VoiceIntentResolver
            .ResolveAsync(stt.Transcript, _intentFallback, AccountId, ct).ConfigureAwait(false);
        // A spoken cancel maps to Cancelled, keeping the transcript but no language; an
        // unrecognised intent maps to NotUnderstood.
        return intent.Kind switch
        {
            VoiceIntentKind.None => new VoiceSessionOutcome(VoiceOutcomeKind.NotUnderstood, stt.Transcript, null, stt.Language),
            VoiceIntentKind.Cancel => new VoiceSessionOutcome(VoiceOutcomeKind.Cancelled, stt.Transcript, null, null),
            _ => new VoiceSessionOutcome(VoiceOutcomeKind.Command, stt.Transcript, intent, stt.Language, null, null, usedLlm),
        };
    }
}
