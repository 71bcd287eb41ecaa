namespace AlveNix.Core.Voice;

/// <summary>
/// Resolves a command the deterministic grammar did not recognise.
///
/// An unrecognised command is refused rather than guessed at.
/// </summary>
public interface ILlmIntentFallback
{
    /// <summary>
    /// False means this provider will not be asked at all — no server configured, or no key.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Never throws on a refusal: a timeout, an unreadable answer or a rate limit all come back
    /// as <see cref="VoiceIntentKind.None"/>.
    /// </summary>
    Task<VoiceIntent> ResolveAsync(string transcript, string accountId, CancellationToken ct = default);
}
