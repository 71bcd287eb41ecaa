#nullable enable

using System;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SQLite;
using AlveNix.Core.AppData;

namespace AlveNix.Core.Security
{
    /// <summary>
    /// Device side of remote access removal: checks the access-status endpoint and keeps an
    /// encrypted record of the last verification under the local application data folder.
    /// When access is removed, it wipes the local mail data, settings and secure store.
    /// </summary>
    public sealed class AccessGuard
    {
        public const string RemovedMessage =
            "Your access to Telnotor has been removed by your company. Company mail and files were erased from this device.";

        public const string OfflineMessage =
            "Connect to the internet to keep using Telnotor. For security, stored mail is hidden after 24 hours without a connection.";

        public static readonly TimeSpan OfflineLimit = TimeSpan.FromHours(24);
        public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Allowance for clock drift: when the stored seen-time is ahead of this device
        /// by more than this, the clock is treated as untrustworthy and the 24-hour
        /// gate fails closed.
        /// </summary>
        public static readonly TimeSpan ClockSlack = TimeSpan.FromMinutes(10);

        private readonly IDeviceDataLocations _locations;
        private readonly HttpClient _http;
        private readonly string _statusFolder;
        private readonly string? _authority;
        private readonly Action _closeDatabases;
        /// <summary>
        /// The value is 0 when idle and 1 while a wipe is running, and it is changed only through
        /// Interlocked.
        /// </summary>
        private int _wiping;

        public AccessGuard(
            IDeviceDataLocations locations,
            HttpClient? http = null,
            string? statusFolder = null,
            string? identityAuthority = null,
            Action? closeDatabases = null)
        {
            // By default this resets the SQLite-net connection pool so that open files can be
            // deleted during a wipe.
            _closeDatabases = closeDatabases ?? SQLiteAsyncConnection.ResetPool;
            _authority = identityAuthority;
            _locations = locations;
            _http = http ?? new HttpClient() { Timeout = TimeSpan.FromSeconds(8) };
            _statusFolder = statusFolder ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppBranding.LocalFolderName + "-status");
            // With a custom status folder, the second marker goes into the sibling folder
            // "<folder>-2" instead of the roaming folder.
            _secondMarker = statusFolder == null
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    AppBranding.RoamingFolderName, "device-check.dat")
                : Path.Combine(statusFolder + "-2", "device-check.dat");
        }

        private string CheckFile => Path.Combine(_statusFolder, "access-check.dat");
        private string RemovedMarker => Path.Combine(_statusFolder, "access-removed");
        private string PendingMarker => Path.Combine(_statusFolder, "wipe-pending");


        private string InitializedMarker => Path.Combine(_statusFolder, "guard-initialized");

        /// <summary>
        /// Second copy of the first-run evidence, kept under the roaming application data
        /// folder, so that deleting the local status folder alone does not look like a
        /// first launch.
        /// </summary>
        private readonly string _secondMarker;
        /// <summary>
        /// After a wipe, this stays true until ClearRemovedMarker is called.
        /// </summary>
        public bool RemovedMarkerPresent => File.Exists(RemovedMarker);
        public bool WipePending => File.Exists(PendingMarker);

        /// <summary>Deletes the marker left after a wipe.</summary>
        public void ClearRemovedMarker()
        {
            try { File.Delete(RemovedMarker); } catch (IOException) { }
        }

        /// <summary>
        /// The subject stored in the guard record; used when the current login does not
        /// provide one.
        /// </summary>
        public string? StoredSubject => Read()?.Subject;

        /// <summary>
        /// Asks the server for the access status. Removed: Removed; active: records the
        /// verification and returns Ok; no usable subject or no authority: Unknown;
        /// error or server unreachable: Unreachable.
        /// </summary>
        public async Task<AccessCheckResult> CheckAsync(string? currentSubject, CancellationToken ct = default)
        {
            // if the claim is missing, use the last stored subject; a subject
            // that is not a GUID yields Unknown instead of building a request path.
            var subject = string.IsNullOrWhiteSpace(currentSubject) ? StoredSubject : currentSubject;
            // The trailing slash is trimmed so the path does not contain a double slash.
            var auth = (_authority ?? ApiEndpoints.IdentityAuthority)?.TrimEnd('/');
            // Only a GUID subject is placed in the request path.
            if (string.IsNullOrWhiteSpace(subject)
                || !Guid.TryParse(subject, out _)
                || string.IsNullOrWhiteSpace(auth))
                return AccessCheckResult.Unknown;
            try
            {
                using var response = await _http
                    .GetAsync($"{auth}/access-status/{subject}", ct)
                    .ConfigureAwait(false);
                // A non-success status does not refresh the record, so the offline clock keeps
                // running.
                if (!response.IsSuccessStatusCode) return AccessCheckResult.Unreachable;
                var answer = await response.Content
                    .ReadFromJsonAsync<StatusResponse>(ct).ConfigureAwait(false);
                if (answer?.Removed == true) return AccessCheckResult.Removed;
                // A fresh record sets the verification time to now and clears the seen-time, which
                // restarts the 24-hour window.
                Write(new CheckRecord(subject, DateTime.UtcNow));
                return AccessCheckResult.Ok;
            }
            catch (Exception ex) when (ex is HttpRequestException
                    or TaskCanceledException or System.Text.Json.JsonException
                    or NotSupportedException)
            {
                // no internet, timeout, unreachable host, bad answer or unsupported request.
                return AccessCheckResult.Unreachable;
            }
        }

        /// <summary>
        /// True after 24 hours without a successful check; the stored seen-time also
        /// moves forward so that turning the clock back does not help.
        /// </summary>
        public bool IsOfflineTooLong(DateTime utcNow)
        {
            var stored = Read();
            if (stored == null)
            {
                // a first-run marker survived but the guard record is gone:
                // this must not be treated as a first launch.
                if (File.Exists(InitializedMarker) || File.Exists(_secondMarker))
                    return true;
                // A true first launch starts the 24-hour window now with an empty subject. Write
                // also creates both first-run markers, so a later missing record returns true.
                Write(new CheckRecord(string.Empty, utcNow));
                return false;
            }
            // A record written by CheckAsync or RememberSubject has no seen-time, so the
            // verification time serves as the high-water mark until the first update.
            var seen = stored.LastSeenUtc ?? stored.LastVerifiedUtc;
            // clock turned back beyond the drift allowance, or a verification
            // recorded in the future: treated as offline too long.
            if (utcNow < seen - ClockSlack || stored.LastVerifiedUtc > utcNow + ClockSlack)
                return true;
            // update the seen-time at most once a minute.
            if (utcNow > seen + TimeSpan.FromMinutes(1))
                Write(stored with { LastSeenUtc = utcNow });
            // For example, verified at 09:00 and now 09:01 the next day gives 24h01m, which is
            // over the limit. Exactly 24h00m still passes.
            return utcNow - stored.LastVerifiedUtc > OfflineLimit;
        }

        public void RememberSubject(string? subject)
        {
            if (string.IsNullOrWhiteSpace(subject)) return;
            var current = Read();
            // An unchanged subject causes no write.
            if (current?.Subject == subject) return;
            // Without a record, remembering a subject also counts as a verification at the current
            // time.
            Write(current != null
                ? current with { Subject = subject }
                : new CheckRecord(subject, DateTime.UtcNow));
        }

        /// <summary>
        /// Erases the local mail data, settings and secure store, writes the removal marker
        /// and reports the result to the server. The pending marker stays while any part
        /// of the cleanup failed.
        /// </summary>
        public async Task WipeAsync(string app, string platform, string device, CancellationToken ct = default)
        {
            // Only one wipe runs at a time. A second concurrent call returns at once, without
            // waiting for the first to finish.
            if (Interlocked.Exchange(ref _wiping, 1) == 1) return;
            // The subject is read before the guard record is deleted below, because the report
            // needs it.
            var subject = StoredSubject;
            try
            {
                Directory.CreateDirectory(_statusFolder);
                // The pending marker is written before any deletion, so an interrupted or partial
                // wipe stays visible through WipePending on the next start.
                File.WriteAllText(PendingMarker, DateTime.UtcNow.ToString("O"));
                // SQLite files are locked by open connections; close the pools
                // so that deletion succeeds.
                try { _closeDatabases(); } catch { }
                // This counts failed data files, data directories and the secure store. Failures
                // on the guard's own status files are not counted.
                var failed = 0;
                foreach (var file in _locations.Files)
                    failed += TryDeleteFile(file) ? 0 : 1;
                foreach (var directory in _locations.Directories)
                    failed += TryDeleteDirectory(directory) ? 0 : 1;
                try { await _locations.ClearSecureStoreAsync().ConfigureAwait(false); }
                catch { failed++; }
                // The folder is recreated in case it was removed during the cleanup, so the
                // removal marker can still be written.
                Directory.CreateDirectory(_statusFolder);
                File.WriteAllText(RemovedMarker, DateTime.UtcNow.ToString("O"));
                TryDeleteFile(CheckFile);
                // remove both first-run markers together with the guard record.
                TryDeleteFile(InitializedMarker);
                TryDeleteFile(_secondMarker);
                // The pending marker is kept whenever any data item failed, so the caller can
                // retry the wipe.
                if (failed == 0) TryDeleteFile(PendingMarker);
                // The report is sent after the local cleanup and only says whether every data item
                // was removed. When offline or without a subject, nothing is sent.
                await ReportAsync(subject, app, platform, device, failed == 0, ct).ConfigureAwait(false);
            }
            finally { Interlocked.Exchange(ref _wiping, 0); }
        }

        private async Task ReportAsync(
            string? subject, string app, string platform, string device, bool complete,
            CancellationToken ct)
        {
            var auth = (_authority ?? ApiEndpoints.IdentityAuthority)?.TrimEnd('/');
            if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(auth)) return;
            try
            {
                using var response = await _http.PostAsJsonAsync(
                    $"{auth}/access-status/{subject}/wiped",
                    new { app, platform, device, complete }, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // offline: the report is skipped.
            }
        }

        private static bool TryDeleteFile(string path)
        {
            // A missing file counts as deleted.
            try { if (File.Exists(path)) File.Delete(path); return true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }

        private bool TryDeleteDirectory(string path)
        {
            if (!Directory.Exists(path)) return true;
            // The trailing separator keeps a sibling such as "status-2" from matching the "status"
            // prefix.
            var status = Path.GetFullPath(_statusFolder).TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            // never delete the status markers, even if the status folder lies
            // under a data directory.
            bool UnderStatus(string p)
            {
                var fp = Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                return fp.StartsWith(status, System.StringComparison.OrdinalIgnoreCase);
            }
            // A data directory at or inside the status folder is left alone and counts as success.
            if (UnderStatus(path)) return true;
            var allOk = true;
            foreach (var file in SafeEnumerate(path, SearchOption.AllDirectories, files: true))
            {
                if (UnderStatus(file)) continue;
                allOk &= TryDeleteFile(file);
            }
            // Directories are sorted deepest first by path length and deleted non-recursively, so
            // each one is empty when reached. The root is appended last.
            foreach (var dir in SafeEnumerate(path, SearchOption.AllDirectories, false).OrderByDescending(d => d.Length).Append(path))
            {
                if (UnderStatus(dir)) continue;
                var fdir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                // An ancestor of the status folder is kept, because deleting it would take the
                // markers with it.
                if (status.StartsWith(fdir, System.StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    if (Directory.Exists(dir)) Directory.Delete(dir, recursive: false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    allOk = false;
                }
            }
            return allOk;
        }

        private static System.Collections.Generic.IEnumerable<string> SafeEnumerate(
            string path, SearchOption option, bool files)
        {
            try
            {
                return files ? Directory.EnumerateFiles(path, "*", option).ToList()
                             : Directory.EnumerateDirectories(path, "*", option).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // If enumeration fails, nothing is deleted inside. The non-recursive delete of a
                // non-empty root then fails and counts as a failure.
                return Array.Empty<string>();
            }
        }

        private CheckRecord? Read()
        {
            try
            {
                if (!File.Exists(CheckFile)) return null;
                var raw = SecureCredentialHelper.DecryptPassword(File.ReadAllText(CheckFile));
                // An empty or undecryptable payload reads as no record, which IsOfflineTooLong
                // treats as a missing record.
                return string.IsNullOrEmpty(raw)
                    ? null
                    : JsonSerializer.Deserialize<CheckRecord>(raw);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        private void Write(CheckRecord record)
        {
            try
            {
                Directory.CreateDirectory(_statusFolder);
                // If encryption yields null, an empty file is written, and Read returns null for
                // it.
                File.WriteAllText(CheckFile, SecureCredentialHelper.EncryptPassword(
                    JsonSerializer.Serialize(record)) ?? string.Empty);
                // first-run marker in the status folder, written once.
                if (!File.Exists(InitializedMarker))
                    File.WriteAllText(InitializedMarker, DateTime.UtcNow.ToString("O"));
                // second marker under the roaming application data folder, written once.
                if (!File.Exists(_secondMarker))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_secondMarker)!);
                    File.WriteAllText(_secondMarker, DateTime.UtcNow.ToString("O"));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // the guard must not fail when the folder cannot be accessed.
            }
        }

        private sealed record StatusResponse(bool Removed);

        private sealed record CheckRecord(
            string Subject,
            DateTime LastVerifiedUtc,
            DateTime? LastSeenUtc = null);
    }
}
