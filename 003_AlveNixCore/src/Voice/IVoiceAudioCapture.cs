namespace AlveNix.Core.Voice;

/// <summary>
/// PCM frame source — abstracted so the recogniser does not care whether the platform provides
/// a non-blocking stream or a blocking read. <c>onPcm</c> is invoked from the capture thread
/// with 16 kHz / mono / signed-16-bit PCM in 480-sample (30 ms) frames; implementations that
/// arrive in different geometry stage internally until aligned.
/// </summary>
public interface IVoiceAudioCapture
{
    /// <summary>
    /// Ensures the microphone permission is granted before opening the recogniser. Some platforms
    /// raise a dialog on demand; others surface a "permission required" state instead. The
    /// orchestrator awaits the returned task, then either starts streaming (true) or surfaces
    /// an actionable error (false).
    /// </summary>
    Task<bool> EnsurePermissionAsync();

    /// <summary>
    /// onPcm runs on the capture thread, so a handler that touches the UI must dispatch to it.
    /// </summary>
    Task StartAsync(Action<ArraySegment<short>> onPcm, CancellationToken ct = default);
    /// <summary>
    /// Stops capture.
    /// </summary>
    Task StopAsync();
}
