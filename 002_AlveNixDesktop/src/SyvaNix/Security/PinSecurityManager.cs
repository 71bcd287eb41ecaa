using System.Text.Json;
using AlveNix.Core.Security;
using AlveNix.Desktop.Services;

namespace SyvaNix.Security;

/// <summary>
/// Keeps the Master PIN on this device: the PIN file in the app's data folder holds the PIN's salted
/// hash (<see cref="PinHasher"/>), its length, when it was set, and the wrong tries in a row, so
/// quitting does not reset the count. The rules themselves are <see cref="PinLock"/>'s. The file is
/// readable by its owner only, and the access guard's wipe takes it with the data folder.
/// </summary>
public static class PinSecurityManager
{
    private static string FilePath => Path.Combine(MacPaths.AppData, "pin.json");

    /// <summary>True when a PIN has been set and its file can be read.</summary>
    public static bool HasPin() => Load() != null;

    /// <summary>No PIN yet, or the PIN is old enough to be renewed.</summary>
    public static bool RequiresNewPin()
    {
        var record = Load();
        return record == null || PinLock.IsExpired(record.SetUtc, DateTime.UtcNow);
    }

    /// <summary>
    /// The stored PIN's length, so the lock screen can check as soon as that many digits are typed;
    /// null when no PIN is set or its length was not recorded.
    /// </summary>
    public static int? AutoCheckLength() => Load()?.Length;

    public static bool IsValidNewPin(string pin) => PinHasher.IsValidNewPin(pin);

    /// <summary>Stores <paramref name="pin"/> as the new PIN, set now, with no wrong tries.</summary>
    public static void SaveNewPin(string pin) =>
        Save(new PinRecord { Hash = PinHasher.Hash(pin), Length = pin.Length, SetUtc = DateTime.UtcNow });

    /// <summary>
    /// One unlock attempt under <see cref="PinLock"/>'s rules. A wrong try is counted and kept; an
    /// unlock, or the sign-out after the last allowed try, starts the count again. With no PIN set
    /// the answer is <see cref="PinUnlockStatus.Unlocked"/>.
    /// </summary>
    public static PinUnlockResult TryUnlock(string pin)
    {
        var record = Load();
        if (record == null)
            return PinUnlockResult.Unlocked;

        var now = DateTime.UtcNow;
        var result = PinLock.Evaluate(PinHasher.Verify(pin ?? string.Empty, record.Hash),
            record.Failures, record.LastFailureUtc, now);
        switch (result.Status)
        {
            case PinUnlockStatus.Wrong:
                record.Failures++;
                record.LastFailureUtc = now;
                Save(record);
                break;
            case PinUnlockStatus.Unlocked:
            case PinUnlockStatus.MustSignOut:
                if (record.Failures != 0 || record.LastFailureUtc != null)
                {
                    record.Failures = 0;
                    record.LastFailureUtc = null;
                    Save(record);
                }
                break;
        }
        return result;
    }

    /// <summary>True when <paramref name="pin"/> unlocks; counts as an attempt like <see cref="TryUnlock"/>.</summary>
    public static bool VerifyPin(string pin) => TryUnlock(pin).Status == PinUnlockStatus.Unlocked;

    /// <summary>Removes the PIN (forgot PIN); the next start asks for a new one after sign-in.</summary>
    public static void ClearPin()
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }

    private static PinRecord? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;
            var record = JsonSerializer.Deserialize<PinRecord>(File.ReadAllText(FilePath));
            // A file without a hash is no PIN at all.
            return string.IsNullOrEmpty(record?.Hash) ? null : record;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AlveNix.Desktop.Program.Log($"[Lock] PIN file unreadable: {ex.GetType().Name}");
            return null;
        }
    }

    /// <summary>Written through a temporary owner-only file moved into place, like the account catalogue.</summary>
    private static void Save(PinRecord record)
    {
        var temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(record));
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temporary, FilePath, overwrite: true);
    }

    private sealed class PinRecord
    {
        public string Hash { get; set; } = string.Empty;
        public int? Length { get; set; }
        public DateTime SetUtc { get; set; }
        public int Failures { get; set; }
        public DateTime? LastFailureUtc { get; set; }
    }
}
