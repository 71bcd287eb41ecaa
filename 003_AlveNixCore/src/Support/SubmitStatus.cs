namespace AlveNix.Core.Support;

/// <summary>Whether the message reached the TelnoTor developers.</summary>
public enum SubmitStatus
{
    /// <summary>
    /// The message was delivered.
    /// </summary>
    Sent,
    /// <summary>Kept on this device; sent later.</summary>
    Queued,
    /// <summary>No route currently exists for this message; it was not sent.</summary>
    NotAvailable,
    /// <summary>
    /// A server answered and refused the message.
    /// </summary>
    Rejected
}
