using AlveNix.Core.Services;

namespace AlveNix.Core.Briefing;

/// <summary>
/// A finished briefing. It keeps the digest it was built from, not just the prose, so the screen can fall back
/// to a structured list the moment the writer on this machine cannot be reached.
/// </summary>
public sealed class DailyBriefing
{
    public BriefingDigest Digest { get; init; } = new();

    /// <summary>Null when the on-device writer produced nothing and the card is showing the digest instead.</summary>
    public string? Narrative { get; set; }

    /// <summary>Why <see cref="Narrative"/> is null, phrased for the user rather than for a log.</summary>
    public string? NarrativeError { get; set; }

    /// <summary>
    /// "auto" is the default when no language was chosen.
    /// </summary>
    public string LanguageCode { get; init; } = "auto";
    public bool WasManual { get; init; }
}

/// <summary>What the briefing service has decided, as opposed to what it currently shows.</summary>
public sealed class BriefingState
{
    /// <summary>When a brief was last generated automatically, UTC. Drives the once-per-day gate.</summary>
    public DateTime? LastGeneratedAtUtc { get; set; }

    /// <summary>When the user last asked for a fresh brief, UTC. Drives the 10-minute cap.</summary>
    public DateTime? LastManualRefreshUtc { get; set; }

    /// <summary>
    /// The local date the user chose not to see, as yyyy-MM-dd. Compared against "today" rather than against a
    /// flag, so no midnight job has to remember to clear it.
    /// </summary>
    public string? DismissedForLocalDate { get; set; }

    /// <summary>The brief itself, so it survives a restart instead of being regenerated on every launch.</summary>
    public DailyBriefing? Last { get; set; }
}
