namespace AlveNix.Core.Voice;

/// <summary>
/// Plays a speech transcription back out of the device's speakers.
///
/// WAV bytes rather than a decoded PCM buffer, on purpose: the platform decodes it.
/// </summary>
public interface IAudioPlayback
{
    /// <summary>
    /// Plays a complete WAV file and returns when it has FINISHED, so the caller can hold the
    /// microphone shut until then — without that wait the synthesised sentence comes straight
    /// back through the recogniser as though the person had said it.
    ///
    /// Stops and releases any previous clip first: one person has one voice.
    /// </summary>
    Task PlayWavAsync(byte[] wavBytes, CancellationToken ct = default);

    /// <summary>Stops immediately, and releases the track.</summary>
    void Stop();
}
