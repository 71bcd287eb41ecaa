namespace AlveNix.Core.Voice;

/// <summary>
/// A VAD transforms raw PCM into a (speech?, energy?) signal frame-by-frame, so the
/// recogniser depends only on this seam; swapping engines is a no-op for the recogniser.
/// </summary>
public interface IVoiceActivityDetector : IDisposable
{
    /// <summary>Reset between sessions — the algorithm accumulates auto-tune state otherwise.</summary>
    void Reset();

    /// <summary>
    /// Process one frame of audio. <see cref="VadSnapshot.Speech"/> True if speech detected in
    /// this frame; <see cref="VadSnapshot.Energy"/> carries an amplitude hint when the engine
    /// exposes one — the recogniser falls back to PCM amplitude when this is null, so engines
    /// without an exposed energy stay correct.
    /// </summary>
    VadSnapshot Process(ReadOnlySpan<short> pcm);

    /// <summary>Human label for logs and About pages.</summary>
    string Name { get; }
}
