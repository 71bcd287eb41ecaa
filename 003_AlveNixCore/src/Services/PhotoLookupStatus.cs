namespace AlveNix.Core.Services;

/// <summary>
/// What a profile-picture lookup concluded — and, crucially, whether it actually LOOKED.
///
/// Every later cache decision hangs off this split: only <see cref="NotFound"/> may be remembered
/// as a negative, and only against an ADDRESS. A transport or server failure must not be remembered
/// at all.
/// </summary>
public enum PhotoLookupStatus
{
    /// <summary>The server answered and returned a photo.</summary>
    Found,

    /// <summary>The server answered and has no photo for this address (HTTP 404) — the only outcome
    /// that supports a negative cache.</summary>
    NotFound,

    /// <summary>Not asked: offline, not signed in, no server, no address, or a server failure.
    /// Nothing is remembered, in either direction.</summary>
    Unavailable,
}
