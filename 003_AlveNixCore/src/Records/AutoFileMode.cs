namespace AlveNix.Core.Records;

/// <summary>
/// How new mail is handled.
///
/// Numbering kept across the split — servers and devices have stored these values since the
/// feature existed, and a silent reorder would change what one means for them.
/// </summary>
public enum AutoFileMode
{
    /// <summary>Nothing happens; the inbox is read but nothing moved or shown.</summary>
    Off = 0,

    /// <summary>New mail shows up in a review list with a one-tap "File" button.</summary>
    Suggest = 1,

    /// <summary>New mail is filed by itself (it says "filed automatically" — it is never
    /// presented as confirmation).</summary>
    On = 2,
}
