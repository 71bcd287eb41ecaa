namespace AlveNix.Core.OutOfOffice;

/// <summary>
/// Whom the reply goes to.
/// </summary>
public enum OutOfOfficeAudience
{
    /// <summary>
    /// Zero is the default, so an unset audience means every sender gets the reply.
    /// </summary>
    Everyone = 0,

    /// <summary>
    /// Only senders from the same organisation. The server matches the domain of the sender's
    /// ADDRESS — not a display name a sender can set themselves.
    /// </summary>
    CompanyOnly,
}
