namespace AlveNix.Core.OutOfOffice;

/// <summary>
/// What the reply is doing. Wire values agreed with the server — never renumber.
/// </summary>
public enum OutOfOfficeStatus
{
    /// <summary>Nothing being checked and nothing being sent.</summary>
    Off = 0,

    /// <summary>A start date is set and it has not arrived yet.</summary>
    Scheduled = 1,

    /// <summary>Replying to every qualifying arrival right now.</summary>
    On = 2,

    /// <summary>The provider refused the password. Checking has stopped until a new one is given.</summary>
    NeedsPassword = 3,

    /// <summary>
    /// Checking is suspended without any failure; holds stored value 4.
    /// </summary>
    Paused = 4,

    /// <summary>Something (connection, provider, or the reply itself) failed. It is NOT always
    /// from the last run, so the message says what failed and when.</summary>
    Error = 5,

    /// <summary>The mailbox provider withdrew the permission replies are sent with (a Gmail
    /// approval revoked, say). Nothing is sent until the account is connected again.</summary>
    LostPermission = 6,

    /// <summary>The reply limit for this period is reached; replies resume in the next one.</summary>
    OverLimit = 7,
}
