namespace AlveNix.Core.Records;

/// <summary>
/// What a portal refresh is being asked to serve. A value rather than two flags.
/// </summary>
public enum PortalRefreshKind
{
    /// <summary>No refresh.</summary>
    None,

    /// <summary>New messages and read/unread changes, nothing else.</summary>
    FlagsOnly,

    /// <summary>Everything, exactly once.</summary>
    Full,
}
