namespace AlveNix.Core.Security;

/// <summary>
/// The Master PIN policy, apart from where the PIN is kept: three wrong tries in a row sign the
/// client out, a short wait follows each wrong try, and a PIN is renewed once it is
/// <see cref="RenewAfter"/> old.
/// </summary>
public static class PinLock
{
    /// <summary>Wrong tries in a row that end in <see cref="PinUnlockStatus.MustSignOut"/>.</summary>
    public const int MaxAttempts = 3;

    /// <summary>How long after a wrong try the next one is refused with <see cref="PinUnlockStatus.Waiting"/>.</summary>
    public static readonly TimeSpan RetryWait = TimeSpan.FromSeconds(5);

    /// <summary>Age at which a PIN has expired and must be renewed.</summary>
    public static readonly TimeSpan RenewAfter = TimeSpan.FromDays(90);

    /// <summary>
    /// No PIN while accounts are saved on the device, and nobody signed in during this launch:
    /// a new PIN may only be chosen after a fresh sign-in. With no accounts (a first start) or after
    /// this launch's sign-in, the PIN is simply set.
    /// </summary>
    public static bool MustSignInAgainToSetPin(bool hasPin, bool hasSavedAccounts, bool signedInThisLaunch) =>
        !hasPin && hasSavedAccounts && !signedInThisLaunch;

    /// <summary>A PIN set at <paramref name="setUtc"/> is due for renewal at <paramref name="nowUtc"/>.</summary>
    public static bool IsExpired(DateTime setUtc, DateTime nowUtc) => nowUtc - setUtc >= RenewAfter;

    /// <summary>
    /// The answer to one attempt. <paramref name="failures"/> is the count of wrong tries in a row
    /// before this one, <paramref name="lastFailureUtc"/> the time of the latest. While the wait after
    /// a wrong try runs, the attempt is refused whatever was typed and does not count.
    /// </summary>
    public static PinUnlockResult Evaluate(bool pinMatches, int failures, DateTime? lastFailureUtc, DateTime nowUtc)
    {
        if (failures > 0 && lastFailureUtc is { } last && nowUtc - last < RetryWait)
        {
            var seconds = (int)Math.Ceiling((RetryWait - (nowUtc - last)).TotalSeconds);
            return new PinUnlockResult(PinUnlockStatus.Waiting,
                $"Please wait {seconds} second{(seconds == 1 ? "" : "s")} before trying again.");
        }

        if (pinMatches)
            return PinUnlockResult.Unlocked;

        var left = MaxAttempts - (failures + 1);
        if (left <= 0)
            return new PinUnlockResult(PinUnlockStatus.MustSignOut,
                "You entered a wrong PIN three times, so you've been signed out to protect your mail. Open AlveNix and sign in again.");

        return new PinUnlockResult(PinUnlockStatus.Wrong,
            $"Incorrect PIN. {left} {(left == 1 ? "try" : "tries")} left before you are signed out.");
    }
}
