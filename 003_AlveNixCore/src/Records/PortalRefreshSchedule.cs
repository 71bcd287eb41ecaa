namespace AlveNix.Core.Records;

/// <summary>
/// Decides when an email list's visible Portal flags, and the fuller per-email job metadata,
/// are worth fetching.
///
/// The flags are what makes an email "Job Matched · PO12345678" instead of just its subject.
/// Each instance keeps its own last-refresh markers, so every account that owns one is
/// throttled independently.
///
/// Not a timer itself: OnTick is driven by an existing periodic tick, OnActivated by the
/// window's activation. No new background work.
/// </summary>
public sealed class PortalRefreshSchedule
{
    /// <summary>While the app is focused. The flags move when the filer takes or clears a
    /// match, which colleagues sharing one Portal do too.</summary>
    public static readonly TimeSpan FlagsInterval = TimeSpan.FromMinutes(2);

    /// <summary>The per-email job metadata. A full fetch, so far less often than the flags.</summary>
    public static readonly TimeSpan FullInterval = TimeSpan.FromMinutes(15);

    /// <summary>Brought back to the front. A user clicking between the app and their mail
    /// all day asks no more often than that.</summary>
    public static readonly TimeSpan ActivationThrottle = TimeSpan.FromSeconds(30);

    /// <summary>Last time each kind actually ran to completion (success or failure – an
    /// unreachable Portal would otherwise be retried every tick), as recorded by
    /// <see cref="Completed"/>.</summary>
    public DateTimeOffset? LastFull { get; private set; }
    public DateTimeOffset? LastFlags { get; private set; }

    /// <summary>Called from the periodic tick.</summary>
    public PortalRefreshKind OnTick(DateTimeOffset now)
    {
        // Five seconds of slack lets a tick that lands slightly early still count, so a tick
        // period near the interval does not skip a whole cycle; Full is checked first because it
        // also covers flags.
        if (LastFull is null || now - LastFull.Value >= FullInterval - TimeSpan.FromSeconds(5))
            return PortalRefreshKind.Full;
        if (LastFlags is null || now - LastFlags.Value >= FlagsInterval - TimeSpan.FromSeconds(5))
            return PortalRefreshKind.FlagsOnly;
        return PortalRefreshKind.None;
    }

    /// <summary>Called when the window is activated.</summary>
    public PortalRefreshKind OnActivated(DateTimeOffset now)
    {
        // Never fetched yet: nothing on screen has flags, and waiting a tick would leave the
        // visible page unenriched until then.
        if (LastFull is null) return PortalRefreshKind.Full;
        // Activation is throttled on the flags marker, which every completed fetch advances, so a
        // Full run also suppresses activation refreshes for 30 seconds.
        if (LastFlags is not null && now - LastFlags.Value < ActivationThrottle)
            return PortalRefreshKind.None;
        // No slack here, unlike OnTick: activation only upgrades to Full once the full interval
        // has strictly passed.
        return now - LastFull.Value >= FullInterval ? PortalRefreshKind.Full : PortalRefreshKind.FlagsOnly;
    }

    /// <summary>
    /// Records a completed attempt. A Full fetch also covers the flags, so it advances both markers.
    /// </summary>
    public void Completed(PortalRefreshKind kind, DateTimeOffset now)
    {
        // None is not an attempt, so recording it would wrongly delay the next real fetch.
        if (kind == PortalRefreshKind.None) return;
        LastFlags = now;
        if (kind == PortalRefreshKind.Full) LastFull = now;
    }
}
