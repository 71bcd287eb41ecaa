using System;

namespace AlveNix.Core.Voice;

/// <summary>A point-in-time read of the utterance segmenter's view of the audio seen so far.</summary>
/// <param name="SpeechDetected">True once any frame has been classified as speech.</param>
/// <param name="TrailingSilence">Continuous silence since the most recent speech frame (zero while speaking).</param>
/// <param name="TotalAudio">Total audio observed since the last <see cref="IVoiceActivityDetector.Reset"/>.</param>
/// <param name="LastProbability">Speech probability in 0..1 from the most recent frame; engine-defined scale.</param>
public readonly record struct VadSnapshot(
    bool SpeechDetected,
    TimeSpan TrailingSilence,
    TimeSpan TotalAudio,
    double LastProbability);
