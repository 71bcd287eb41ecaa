using System;
using System.Threading;

namespace AlveNix.Core.Voice;

/// <summary>
/// Defers constructing the wrapped detector until it is first used, so a turn that never captures a single
/// frame pays nothing — notably, it never touches Silero's native ONNX runtime. After that first use the
/// wrapped instance is kept, so the decorator costs one extra virtual dispatch per call over using the
/// detector directly.
/// </summary>
public sealed class LazyVoiceActivityDetector : IVoiceActivityDetector
{
    private readonly Lazy<IVoiceActivityDetector> _inner;

    public LazyVoiceActivityDetector(Func<IVoiceActivityDetector> factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // ExecutionAndPublication runs the factory at most once even under concurrent first calls.
        _inner = new Lazy<IVoiceActivityDetector>(factory, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>Silero VAD when it can be created, otherwise <see cref="EnergyVoiceActivityDetector"/>.</summary>
    public static LazyVoiceActivityDetector SileroOrEnergy(Action<string>? logWarning = null)
        => new(() =>
        {
            // TryCreate returning null is the only path that falls back to the energy detector.
            IVoiceActivityDetector? silero = SileroVoiceActivityDetector.TryCreate(logWarning);
            return silero ?? new EnergyVoiceActivityDetector();
        });

    /// <summary>True once the wrapped detector has been constructed.</summary>
    public bool IsCreated => _inner.IsValueCreated;

    /// <summary>The wrapped detector's <see cref="IVoiceActivityDetector.Name"/>, or a placeholder while still deferred (never touching the native runtime just to answer a log line).</summary>
    public string Name => _inner.IsValueCreated ? _inner.Value.Name : "lazy";

    /// <summary>
    /// Reset also forces creation, so resetting an unused wrapper loads the detector.
    /// </summary>
    public void Reset() => _inner.Value.Reset();

    public VadSnapshot Process(ReadOnlySpan<short> pcm) => _inner.Value.Process(pcm);

    public void Dispose()
    {
        // Disposal never creates the detector just to dispose it.
        if (_inner.IsValueCreated) _inner.Value.Dispose();
    }
}
