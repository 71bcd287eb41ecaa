namespace AlveNix.Core.Services;

/// <summary>
/// How much a signed-in account's mailbox password may do, as recorded on the server.
/// Decides what the portal is shown.
/// </summary>
public enum PortalAccessLevel
{
    /// <summary>No usable remote credential on the server — provisioning has to run again.</summary>
    Blocked,

    /// <summary>Existing mail only — the web mailbox today.</summary>
    ReadOnly,

    /// <summary>Compose and send too.</summary>
    Full
}
