namespace AlveNix.Core.Voice;

/// <summary>
/// Always-on hands-free listener (openWakeWord-equivalent ONNX 3-stage chain).
/// PCM chunks from <see cref="IVoiceAudioCapture"/>'s tap thread are scored by the
/// wake detector, and the scores are turned into wake events by a
/// <see cref="WakeWordListener"/>. Listening stops once the wake phrase is detected.
/// </summary>
public sealed class WakeWordMonitor : IDisposable
{
    private readonly IVoiceAudioCapture _capture;
    private readonly Action<string>? _logWarning;
    private readonly object _gate = new();

    private WakeWordDetector? _detector;
    private WakeWordListener? _listener;
    private bool _running;
    private bool _unavailable;
    private int _framesSincePeakLog;
    private float _peakSinceLog;
    private int _peakLevelSinceLog;
    private int _lastChunkSize;

    public event Action? WakeDetected;

    /// <summary>Optional diagnostics sink for start/stop events. Null by default; never throws.</summary>
    public Action<string>? LogInfo { get; set; }

    public WakeWordMonitor(IVoiceAudioCapture capture, Action<string>? logWarning = null)
    {
        _capture = capture;
        _logWarning = logWarning;
    }

    /// <summary>
    /// True when the wake-word classifier model is embedded in this assembly.
    /// </summary>
    public static bool IsModelBundled => typeof(WakeWordDetector).Assembly
        .GetManifestResourceNames().Any(n => n.EndsWith(".hey_astra.onnx", StringComparison.OrdinalIgnoreCase));

    /// <summary>True once the chain failed to load once; never retried.</summary>
    public bool IsUnavailable => _unavailable;

    /// <summary>True while listening.</summary>
    public bool IsRunning { get { lock (_gate) return _running; } }

    /// <summary>Loads the detector and starts the always-on hands-free listener.</summary>
    public async Task<bool> StartAsync()
    {
        lock (_gate)
        {
            // A repeat call while running returns true; once the chain has failed it returns false
            // without trying again.
            if (_running || _unavailable) return _running;
            if (_detector == null)
            {
                _detector = WakeWordDetector.TryCreate(logWarning: _logWarning);
                if (_detector == null)
                {
                    _unavailable = true;
                    LogInfo?.Invoke("Wake-word chain failed to load — wake support unavailable");
                    return false;
                }
                _listener = new WakeWordListener(0.5f, 2, 25);
                LogInfo?.Invoke($"Wake-word chain loaded (threshold {_listener.Threshold:F2}, debounce {_listener.DebounceFrames})");
            }
            // Set before the permission await so a StopAsync during start-up can clear it; the
            // IsRunning checks below catch that.
            _running = true;
        }

        try
        {
            if (!await _capture.EnsurePermissionAsync())
            {
                lock (_gate) _running = false;
                LogInfo?.Invoke("Wake listening not started: microphone permission denied");
                return false;
            }
            if (!IsRunning) { LogInfo?.Invoke("Wake listening not started: switched off during start-up"); return false; }
            await _capture.StartAsync(OnPcm);
            // Capture may have started just after StopAsync cleared _running, so it is stopped
            // here to avoid leaving the microphone open.
            if (!IsRunning)
            {
                await _capture.StopAsync();
                LogInfo?.Invoke("Wake listening stopped: switched off during start-up");
                return false;
            }
            _framesSincePeakLog = 0;
            _peakSinceLog = 0;
            LogInfo?.Invoke("Wake listening started");
            return true;
        }
        catch (Exception ex)
        {
            _logWarning?.Invoke($"Wake listening could not start: {ex.Message}");
            lock (_gate) _running = false;
            return false;
        }
    }

    /// <summary>Stops listening and clears detector state.</summary>
    public async Task StopAsync()
    {
        lock (_gate)
        {
            if (!_running) return;
            _running = false;
        }
        await _capture.StopAsync();
        _detector?.Reset();
        _listener?.Reset();
        LogInfo?.Invoke("Wake listening stopped");
    }

    private void OnPcm(ArraySegment<short> chunk)
    {
        WakeWordDetector? d;
        WakeWordListener? listener;
        lock (_gate)
        {
            if (!_running) return;
            d = _detector;
            listener = _listener;
        }

        // Guards against a chunk arriving with no detector or listener.
        if (d is null || listener is null) return;

        // Track the input's peak amplitude for diagnostics, independent of the
        // wake-word chain output.
        {
            int localPeak = 0;
            for (int i = 0; i < chunk.Count; i++)
            {
                int a = Math.Abs((int)chunk.Array![chunk.Offset + i]);
                if (a > localPeak) localPeak = a;
            }
            if (localPeak > _peakLevelSinceLog) _peakLevelSinceLog = localPeak;
            _lastChunkSize = chunk.Count;
        }

        foreach (var score in d.Process(chunk.AsSpan()))
        {
            if (score > _peakSinceLog) _peakSinceLog = score;
            // Logs early once the peak reaches half the threshold, but no more than once per 25
            // scores (2 s); otherwise every 750 scores (60 s).
            bool logNow = _peakSinceLog >= listener.Threshold * 0.5f
                          && _framesSincePeakLog >= 25;
            if (++_framesSincePeakLog >= 750 || logNow)
            {
                LogInfo?.Invoke(
                    $"Wake peak score {_peakSinceLog:F2} (input peak {_peakLevelSinceLog}/32767, chunk {_lastChunkSize})");
                _framesSincePeakLog = 0;
                _peakSinceLog = 0;
                _peakLevelSinceLog = 0;
            }

            if (!listener.Update(score)) continue;

            LogInfo?.Invoke($"Wake fired (score {score:F2})");
            // Not awaited: this runs on the capture tap thread, and waiting there for capture to
            // stop could block it. The return stops any further scores from this chunk.
            _ = StopAsync();
            WakeDetected?.Invoke();
            return;
        }
    }

    public void Dispose()
    {
        _detector?.Dispose();
        _detector = null;
    }
}
