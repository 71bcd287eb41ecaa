namespace AlveNix.Core.Security;

/// <summary>
/// What one sign-in attempt against the three-tries-then-sign-out policy produced.
/// Only <see cref="Unlocked"/> opens the app; the other three are distinct reasons to stay
/// locked, each with its own message.
/// </summary>
public enum PinUnlockStatus
{
    /// <summary>The PIN matched, or the PIN is not in use at all.</summary>
    Unlocked,

    /// <summary>Wrong, and there are still tries left before the client signs out.</summary>
    Wrong,

    /// <summary>Stopped until the backoff window passes.</summary>
    Waiting,

    /// <summary>Three straight failures. The caller signs the client out.</summary>
    MustSignOut
}
