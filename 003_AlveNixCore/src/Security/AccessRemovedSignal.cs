using System.Net;

namespace AlveNix.Core.Security;

/// <summary>
/// Detects the "your access to this email was removed" signal the server
/// appends to a 401 challenge.
/// </summary>
public static class AccessRemovedSignal
{
    public const string ErrorCode = "access_removed";

    /// <summary>
    /// A 401 whose <c>WWW-Authenticate</c> challenge carries
    /// <c>error=access_removed</c>. Gated on 401 so a response that
    /// happens to contain the text elsewhere doesn't false-positive.
    /// </summary>
    public static bool IsAccessRemoved(HttpResponseMessage response)
        => response.StatusCode == HttpStatusCode.Unauthorized
        && response.Headers.WwwAuthenticate.Any(h =>
            (h.Parameter ?? string.Empty).Contains(ErrorCode, StringComparison.Ordinal));

    /// <summary>
    /// Static, so every subscriber hears a raise from any account; handlers must be detached to
    /// avoid keeping their owners alive.
    /// </summary>
    public static event Action? Raised;

    public static void Raise() => Raised?.Invoke();
}
