using System;

namespace AlveNix.Core.Voice;

/// <summary>
/// RMS-energy voice-activity detector — the dependency-free <see cref="IVoiceActivityDetector"/> fallback.
/// Speech is decided against an adaptive noise floor: the floor follows quieter frames quickly and louder
/// frames only very slowly, and a frame counts as speech once its RMS clears both an absolute floor and a
/// multiple of that noise floor. A room with a steady hum calibrates away; a shouted command still crosses it.
/// </summary>
public sealed class EnergyVoiceActivityDetector : IVoiceActivityDetector
{
    private const int SampleRate = 16_000;
    private const int FrameSamples = 512; // 32 ms at 16 kHz, in int16 PCM

    private readonly double[] _frame = new double[FrameSamples];
    private int _buffered;
    /// <summary>
    /// Reset must restore this same starting value, or the first frames after a reset calibrate
    /// differently.
    /// </summary>
    private double _noiseFloor = 200; // int16 RMS units; adapts from there
    private bool _speechDetected;
    private long _totalFrames;
    private long _trailingSilenceFrames;
    private double _lastRms;

    public string Name => "energy";

    public void Reset()
    {
        _buffered = 0;
        _noiseFloor = 200;
        _speechDetected = false;
        _totalFrames = 0;
        _trailingSilenceFrames = 0;
        _lastRms = 0;
    }

    /// <summary>
    /// Samples carry over between calls; a partial frame waits in the buffer, so a call shorter
    /// than 512 samples can leave every figure unchanged. The snapshot always reflects whole frames
    /// only.
    /// </summary>
    public VadSnapshot Process(ReadOnlySpan<short> pcm)
    {
        foreach (var sample in pcm)
        {
            _frame[_buffered++] = sample;
            if (_buffered != FrameSamples) continue;
            RunFrame();
            _buffered = 0;
        }

        return new VadSnapshot(
            _speechDetected,
            TimeSpan.FromSeconds(_trailingSilenceFrames * (double)FrameSamples / SampleRate),
            TimeSpan.FromSeconds(_totalFrames * (double)FrameSamples / SampleRate),
            Math.Min(1, _lastRms / 3_000));
    }

    /// <summary>
    /// Each frame costs 512 squares; for example a constant amplitude of 1,000 gives RMS 1,000,
    /// which is speech while the floor stays below about 286.
    /// </summary>
    private void RunFrame()
    {
        double sumSquares = 0;
        foreach (var s in _frame) sumSquares += s * s;
        var rms = Math.Sqrt(sumSquares / FrameSamples);
        _lastRms = rms;

        // Adaptive floor: fast attack toward quieter frames, slow release upward so sustained speech
        // does not drag the floor up and mask its own tail-off.
        _noiseFloor = rms < _noiseFloor
            ? _noiseFloor * 0.80 + rms * 0.20
            : _noiseFloor * 0.995 + rms * 0.005;

        // 400 absolute RMS ≈ -38 dBFS.
        var threshold = Math.Max(400, _noiseFloor * 3.5);
        // The floor is updated before this test, so a loud frame lifts its own threshold by only
        // 0.5% of the gap.
        var isSpeech = rms > threshold;

        _totalFrames++;
        if (isSpeech)
        {
            // Once set, the speech flag stays true until Reset, even through long silence.
            _speechDetected = true;
            _trailingSilenceFrames = 0;
            return;
        }

        // Count silence only once speech has begun.
        if (_speechDetected) _trailingSilenceFrames++;
    }

    public void Dispose()
    {
        // No unmanaged resources — buffers are managed.
    }
}
