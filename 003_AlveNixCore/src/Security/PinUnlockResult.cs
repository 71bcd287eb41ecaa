namespace AlveNix.Core.Security;

/// <summary>
/// The outcome of one PIN attempt: what the lock screen does next, and the sentence it shows
/// (null for <see cref="PinUnlockStatus.Unlocked"/>).
/// </summary>
public sealed record PinUnlockResult(PinUnlockStatus Status, string? Message = null)
{
    public static readonly PinUnlockResult Unlocked = new(PinUnlockStatus.Unlocked);
}
