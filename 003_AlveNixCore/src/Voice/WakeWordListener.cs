namespace AlveNix.Core.Voice;

/// <summary>
/// Turns a stream of raw per-chunk classifier scores into discrete wake events.
/// Pure and synchronous — owned by <see cref="WakeWordMonitor"/> on the tap thread.
///
/// <see cref="Threshold"/> is the fire level; <see cref="DebounceFrames"/> consecutive
/// over-threshold scores (~160 ms by default) mark a true edge; <see cref="RefractoryFrames"/>
/// (~2 s by default) of suppression follow a fire so one utterance can't fire twice.
/// </summary>
public sealed class WakeWordListener
{
    private int _consecutive;
    private int _refractoryRemaining;

    public event Action? WakeDetected;

    public float Threshold { get; }
    public int DebounceFrames { get; }
    public int RefractoryFrames { get; }

    public WakeWordListener(float threshold = 0.5f, int debounceFrames = 2,
        int refractoryFrames = 25)
    {
        // Threshold must lie strictly between 0 and 1; debounce needs at least one frame,
        // refractory may be 0.
        if (threshold is <= 0f or >= 1f) throw new ArgumentOutOfRangeException(nameof(threshold));
        if (debounceFrames < 1) throw new ArgumentOutOfRangeException(nameof(debounceFrames));
        if (refractoryFrames < 0) throw new ArgumentOutOfRangeException(nameof(refractoryFrames));

        Threshold = threshold;
        DebounceFrames = debounceFrames;
        RefractoryFrames = refractoryFrames;
    }

    /// <summary>Feed one score; returns true when the wake word is recognized.</summary>
    public bool Update(float score)
    {
        // During refractory every score is ignored and the run count cleared, so a fire needs a
        // fresh run of over-threshold scores afterwards.
        if (_refractoryRemaining > 0)
        {
            _refractoryRemaining--;
            _consecutive = 0;
            return false;
        }

        if (score >= Threshold)
        {
            _consecutive++;
            // With the default 2, two consecutive scores (2 × 80 ms) over threshold fire; the
            // refractory of 25 then covers 25 × 80 ms = 2 s.
            if (_consecutive >= DebounceFrames)
            {
                _consecutive = 0;
                _refractoryRemaining = RefractoryFrames;
                // The event is raised synchronously on the caller's thread before true is
                // returned.
                WakeDetected?.Invoke();
                return true;
            }
        }
        else
        {
            _consecutive = 0;
        }
        return false;
    }

    /// <summary>Clears the debounce and refractory state.</summary>
    public void Reset()
    {
        _consecutive = 0;
        _refractoryRemaining = 0;
    }
}
