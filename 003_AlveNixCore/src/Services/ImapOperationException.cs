using System;

namespace AlveNix.Core.Services;

/// <summary>
/// Raised when an IMAP operation fails with a non-auth error.
/// </summary>
public class ImapOperationException : Exception
{
    /// <summary>
    /// The inner exception is required so the underlying mail-server error stays available to
    /// whoever catches this.
    /// </summary>
    public ImapOperationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Raised when IMAP login is throttled/rate-limited. Separate from
/// <see cref="ImapOperationException"/> so callers can handle this case on its own.
/// </summary>
public sealed class ImapConnectThrottledException : Exception
{
    /// <summary>
    /// This does not derive from ImapOperationException, so a catch for that type will not catch
    /// throttling.
    /// </summary>
    public ImapConnectThrottledException(string message) : base(message)
    {
    }
}
