namespace AlveNix.Core.Updates;

/// <summary>
/// Three-valued, deliberately — conflating these is how an update banner wrongly says
/// "could not check" while the feed itself is fine, or goes silent when a user sits behind
/// a captive portal.
/// </summary>
public enum FetchOutcome
{
    /// <summary>No answer at all: DNS, TLS, timeout, proxy, offline. Nothing conclusive.</summary>
    Unreachable,

    /// <summary>The server answered, but not with something we accept — the offline placeholder
    /// page, a proxy's error page, 404. A real HTTP response and still useless as a decision.</summary>
    Invalid,

    /// <summary>Parsed, signed correctly and coherent — safe to act on.</summary>
    Verified,
}
