namespace AlveNix.Core.Auth;

/// <summary>
/// Thrown when a Microsoft mailbox cannot get a fresh access token without the user signing in
/// again — the sign‑in was removed, or Microsoft refused the renewal for good.
/// </summary>
public sealed class MailSignInRequiredException : Exception
{
    /// <summary>
    /// Callers treat this as "ask the user to sign in", not as a retryable failure.
    /// </summary>
    public MailSignInRequiredException(string message) : base(message) { }
}
