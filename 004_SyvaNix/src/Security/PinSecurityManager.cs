using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlveNix.Core.AppData;
using AlveNix.Core.Security;
using Serilog;

namespace SyvaNix.Security
{
    /// <summary>
    /// Keeps the Master PIN on this Windows device: pin.dat in the app's local data folder holds the
    /// PIN's salted hash (<see cref="PinHasher"/>), when it was set, and the wrong tries in a row, so
    /// restarting does not reset the count. The file is encrypted with DPAPI for the current Windows
    /// user. The rules themselves (renewal, tries, wait) are Core's <see cref="PinLock"/>.
    /// </summary>
    public static class PinSecurityManager
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SyvaNix.Security.PinSecurityManager");

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppBranding.LocalFolderName, "pin.dat");

        /// <summary>No PIN yet, or the PIN is old enough to be renewed.</summary>
        public static bool RequiresNewPin()
        {
            var record = Load();
            return record == null || PinLock.IsExpired(record.SetUtc, DateTime.UtcNow);
        }

        /// <summary>Stores <paramref name="pin"/> as the new PIN, set now, with no wrong tries.</summary>
        public static void SaveNewPin(string pin) =>
            Save(new PinRecord { Hash = PinHasher.Hash(pin), SetUtc = DateTime.UtcNow });

        /// <summary>
        /// True when <paramref name="pin"/> unlocks. Each call is one attempt under
        /// <see cref="PinLock"/>: a wrong try is counted and kept, a try during the wait after a
        /// wrong one is refused, and an unlock (or the last allowed wrong try) starts the count again.
        /// </summary>
        public static bool VerifyPin(string pin)
        {
            var record = Load();
            if (record == null)
                return false;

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
            return result.Status == PinUnlockStatus.Unlocked;
        }

        /// <summary>Removes the PIN (forgot PIN); the next lock screen asks for a new one.</summary>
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
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
                var record = JsonSerializer.Deserialize<PinRecord>(plain);
                // A file without a hash is no PIN at all.
                return string.IsNullOrEmpty(record?.Hash) ? null : record;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or CryptographicException or JsonException)
            {
                Log.Warning("[Lock] PIN file unreadable: {Error}", ex.GetType().Name);
                return null;
            }
        }

        /// <summary>Written beside the target and moved into place, so a crash never leaves half a file.</summary>
        private static void Save(PinRecord record)
        {
            var cipher = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(record), Entropy,
                DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temporary = FilePath + ".tmp";
            File.WriteAllBytes(temporary, cipher);
            File.Move(temporary, FilePath, overwrite: true);
        }

        private sealed class PinRecord
        {
            public string Hash { get; set; } = string.Empty;
            public DateTime SetUtc { get; set; }
            public int Failures { get; set; }
            public DateTime? LastFailureUtc { get; set; }
        }
    }
}
