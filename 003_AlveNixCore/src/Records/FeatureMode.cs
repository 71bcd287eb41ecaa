namespace AlveNix.Core.Records;

/// <summary>
/// How one entitlement feature is presented for the current state.
///
/// Deliberately three values and no more: an unreachable server must never look broken.
/// </summary>
public enum FeatureMode
{
    /// <summary>Not offered at all. The caller must render nothing — not a disabled button,
    /// not a spinner.</summary>
    Hidden = 0,

    /// <summary>Not available right now — not signed in, no cached row, or the seam is
    /// unregistered. The caller must offer a way to check again.</summary>
    Upsell = 1,

    /// <summary>The feature is available; enable the control.</summary>
    Enabled = 2,
}
