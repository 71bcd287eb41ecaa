using AlveNix.Core.Auth;
using MailKit.Security;

namespace AlveNix.Core.Services;

/// <summary>
/// Decides how long the background sync pauses after a failed round so a
/// locked or flapping account cannot turn into a tight reconnect loop hammering
/// the mail server. Authentication failures wait
/// far longer than transient network hiccups, and repeated transient failures
/// back off exponentially up to a cap - the first failure still retries sooner.
/// Throttling is separate: the server signalled load, so it is honoured on its
/// own and does not advance the exponential backoff.
/// </summary>
public static class SyncBackoff
{
    /// <summary>Pause after a same-password (or unknown) auth failure; stopping is the real fix.</summary>
    public static readonly TimeSpan AuthFailureDelay = TimeSpan.FromMinutes(15);

    /// <summary>Upper bound for the transient exponential backoff.</summary>
    public static readonly TimeSpan TransientCap = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Walks the whole inner-exception chain; an auth cause anywhere wins at once, even over a
    /// throttling signal found earlier in the chain.
    /// </summary>
    public static SyncFailureKind Classify(Exception ex)
    {
        var throttled = false;
        for (var e = ex; e != null; e = e.InnerException!)
        {
            if (e is AuthenticationException || e is MailSignInRequiredException)
                return SyncFailureKind.Authentication;
            if (e is ImapConnectThrottledException)
                throttled = true;
        }
        // Throttled only when no auth cause exists anywhere in the chain; everything else counts
        // as transient.
        return throttled ? SyncFailureKind.Throttled : SyncFailureKind.Transient;
    }

    /// <summary>Next transient delay: double the previous one, clamped to <see cref="TransientCap"/>.</summary>
    public static TimeSpan NextTransientDelay(TimeSpan current)
    {
        // A zero or sub-second delay is raised to one second before doubling, so the first failure
        // waits 2s, then 4s, 8s, and so on.
        var doubled = TimeSpan.FromTicks(Math.Max(current.Ticks, TimeSpan.FromSeconds(1).Ticks) * 2);
        // Clamped at the cap: 160s doubles to 320s, which returns 300s.
        return doubled < TransientCap ? doubled : TransientCap;
    }

    /// <summary>
    /// Deterministic jitter: spread a delay over +/-20% so several accounts do
    /// not all reconnect on the same beat. <paramref name="unit"/> is a random
    /// value in [0,1); it is clamped so the result always stays within that range.
    /// </summary>
    public static TimeSpan WithJitter(TimeSpan delay, double unit)
    {
        unit = Math.Clamp(unit, 0.0, 1.0);
        // With unit 0 the delay becomes 80%, with unit 1 it becomes 120%; 100s gives 80s to 120s.
        return TimeSpan.FromTicks((long)(delay.Ticks * (0.8 + 0.4 * unit)));
    }
}
