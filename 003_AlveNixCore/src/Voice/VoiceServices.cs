namespace AlveNix.Core.Voice;

public sealed record SttResult(string Transcript, string Language, double DurationSeconds);

public interface ISpeechToTextProvider
{
    // languageCode is a BCP-47 hint ("hi-IN"). mode selects the provider
    // prompt; callers that don't care get the default "transcribe exactly"
    // path.
    Task<SttResult> TranscribeAsync(
        byte[] wavClip, string languageCode, string clientRequestId,
        VoiceSttMode mode, CancellationToken ct = default);

    /// <summary>
    /// Default overload that always uses Transcribe mode, so implementers only write the
    /// mode-taking method.
    /// </summary>
    Task<SttResult> TranscribeAsync(
        byte[] wavClip, string languageCode, string clientRequestId, CancellationToken ct = default)
        => TranscribeAsync(wavClip, languageCode, clientRequestId, VoiceSttMode.Transcribe, ct);
}

/// <summary>Voice path is currently unavailable; <see cref="Reason"/> tells why.</summary>
public sealed class VoiceUnavailableException : Exception
{
    /// <summary>
    /// Reason carries the failure category, so callers can branch on it without parsing the
    /// message.
    /// </summary>
    public VoiceUnavailableException(VoiceFailureReason reason, string message) : base(message) => Reason = reason;
    public VoiceFailureReason Reason { get; }
}

public interface ITextToSpeechService
{
    Task SpeakAsync(string text, CancellationToken ct = default);
    void Stop();
    /// <summary>
    /// By default the language code is ignored and CanSpeak reports true for every language;
    /// implementations must override both to honour the language.
    /// </summary>
    Task SpeakAsync(string text, string languageCode, CancellationToken ct = default) => SpeakAsync(text, ct);
    bool CanSpeak(string languageCode) => true;
}
