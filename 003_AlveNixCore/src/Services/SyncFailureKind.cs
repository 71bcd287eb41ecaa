namespace AlveNix.Core.Services;

/// <summary>
/// Why a synchronization run did not get all the way through.
///
/// The distinction is the whole point: a transient failure is normal and self-healing on the
/// next run, an authentication failure never heals and must stop the loop, and a throttle is
/// the provider asking for a pause — none of the three may share one handling path or one line
/// of user-facing wording.
/// </summary>
public enum SyncFailureKind
{
    /// <summary>Connection, timeout or the client being replaced — retry later, say nothing.</summary>
    Transient,

    /// <summary>The password/token was refused — retrying cannot help; the loop stops.</summary>
    Authentication,

    /// <summary>The provider answered without authentication-failed — usually too frequent polling.</summary>
    Throttled
}
