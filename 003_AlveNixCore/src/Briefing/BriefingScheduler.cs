using System.Globalization;

namespace AlveNix.Core.Briefing;

/// <summary>
/// Decides when a brief should be written. Every rule here is about the user's working day rather than the
/// server's clock — "today" is a local date, the automatic briefing is due after a local time, and a manual
/// refresh is capped — so the whole class is pure and the timer that drives it owns no state of its own.
/// </summary>
public static class BriefingScheduler
{
    /// <summary>Asking again sooner than this changes nothing, so the button backs off.</summary>
    public static readonly TimeSpan ManualRefreshInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Whether the once-a-day automatic brief is due: the briefing time has passed today and none has been
    /// generated yet today. A clock that jumps backwards does not re-fire it, because the test is on dates,
    /// not on elapsed time.
    /// </summary>
    public static bool IsAutoDue(DateTime nowLocal, TimeSpan briefingTime, DateTime? lastGeneratedLocal)
    {
        // Before the set time nothing fires, even if yesterday's brief never ran.
        if (nowLocal.TimeOfDay < briefingTime)
        {
            return false;
        }
        // Compares dates only, so a brief made at 23:59 yesterday still lets today's one fire.
        return lastGeneratedLocal is null || lastGeneratedLocal.Value.Date < nowLocal.Date;
    }

    /// <summary>
    /// Whether the user has dismissed the brief for this local day. Keyed by date rather than stored as a
    /// boolean, so it silently stops applying the moment the date changes and no midnight job has to clear it.
    /// </summary>
    public static bool IsDismissed(DateTime nowLocal, string? dismissedForLocalDate)
        => dismissedForLocalDate == LocalDateKey(nowLocal);

    /// <summary>
    /// Measured in UTC, so a local clock change cannot shorten or stretch the ten minutes.
    /// </summary>
    public static bool CanManualRefresh(DateTime nowUtc, DateTime? lastManualUtc)
        => lastManualUtc is null || nowUtc - lastManualUtc.Value >= ManualRefreshInterval;

    /// <summary>
    /// The lower bound of the mail a brief covers: from the last brief, falling back to the last 24 hours for
    /// the first brief, and never reaching further back than 48 hours so a month away reads as a pointer to
    /// the inbox rather than a briefing of a quiet week.
    /// </summary>
    public static DateTime WindowStart(DateTime nowUtc, DateTime? lastGeneratedUtc)
    {
        // With a last brief three days old, the start is clamped to 48 hours ago; with none, it is
        // 24 hours ago.
        var cap = nowUtc.AddHours(-48);
        var last = lastGeneratedUtc ?? nowUtc.AddHours(-24);
        return last < cap ? cap : last;
    }

    /// <summary>A stable local-date key: the same local day always produces the same string.</summary>
    public static string LocalDateKey(DateTime local) => local.ToString("yyyy-MM-dd");

    /// <summary>
    /// Parses the morning hand-off time, falling back to 07:00 on anything malformed or out of range — a bad
    /// value in a hand-edited settings file should degrade to a sensible default, not stop the briefing.
    /// </summary>
    public static TimeSpan ParseTime(string? hhmm)
    {
        // Requires exactly two-digit hours and minutes, so "7:30" is rejected and falls back to
        // 07:00.
        if (!string.IsNullOrWhiteSpace(hhmm)
            && TimeSpan.TryParseExact(hhmm.Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out var t)
            && t >= TimeSpan.Zero && t < TimeSpan.FromDays(1))
        {
            return t;
        }
        return new TimeSpan(7, 0, 0);
    }
}
