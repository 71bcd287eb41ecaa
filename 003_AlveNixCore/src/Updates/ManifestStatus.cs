namespace AlveNix.Core.Updates;

/// <summary>Outcome of verifying the feed's signature — distinct so logging can say why.</summary>
public enum ManifestStatus
{
    /// <summary>
    /// The explicit numbers are the stored values, so the order of the declarations here does not
    /// matter.
    /// </summary>
    Valid = 0,
    /// <summary>Signed by a key this build does not know — including the ones we already rotated away from.</summary>
    UnknownKey = 2,
    BadSignature = 3,
    Malformed = 1,
}
