namespace AlveNix.Core.Services;

using System.Collections.Generic;

/// <summary>
/// Allows one operation per key per minimum interval; concurrent or repeat calls for the
/// same key fail fast instead of queuing. Per process: resets on restart.
/// </summary>
public sealed class PerKeyThrottle
{
    private readonly long _minIntervalMs;
    private readonly Func<long> _nowMs;
    private readonly Dictionary<string, long> _lastMs =
        new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public PerKeyThrottle(TimeSpan minInterval, Func<long>? nowMs = null)
    {
        _minIntervalMs = (long)minInterval.TotalMilliseconds;
        // Environment.TickCount64 is monotonic, so wall-clock changes cannot shorten or extend an
        // interval.
        _nowMs = nowMs ?? (() => Environment.TickCount64);
    }

    /// <summary>True when the caller may proceed; false when this key is throttled.</summary>
    public bool TryEnter(string key)
    {
        // The clock is read before taking the lock, so time spent waiting for the gate is not
        // counted against the interval.
        var now = _nowMs();
        lock (_gate)
        {
            // With a zero or negative interval the comparison is never true, so every call
            // succeeds but still records its time.
            if (_lastMs.TryGetValue(key, out var last) && now - last < _minIntervalMs)
                return false;
            // A successful entry restarts the interval from now; a rejected call never moves it.
            _lastMs[key] = now;
            return true;
        }
    }

    /// <summary>Drop the throttle entry e.g. after the protected work finished and is
    /// safe to allow again immediately.</summary>
    public void Reset(string key)
    {
        lock (_gate) _lastMs.Remove(key);
    }
}
