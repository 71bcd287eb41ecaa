using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace AlveNix.Core.Support;

/// <summary>
/// The logs as they go to support: a ZIP holding "device-info.txt" and the recent daily log files,
/// every line passed through <see cref="LogRedactor"/> first, so mail content never leaves the
/// device and secrets are masked.
/// </summary>
public static class SupportLogBundle
{
    /// <summary>The name of the first entry in every bundle.</summary>
    public const string DeviceInfoEntry = "device-info.txt";

    /// <summary>Room kept for the device info and the ZIP's own headers inside <c>maxBytes</c>.</summary>
    private const long Overhead = 64 * 1024;

    /// <summary>
    /// Only so much of each file's end is searched for a correlation id; the last one is near the end.
    /// </summary>
    private const int TailForCorrelation = 1024 * 1024;

    /// <summary>
    /// "(cid send-4f2a9c01b7e3)" as <see cref="AlveNix.Core.Auth.CorrelationLoggingHandler"/> writes
    /// it, or a "CorrelationId" property when a log line carries one.
    /// </summary>
    private static readonly Regex CorrelationPattern = new(
        @"\(cid (?<id>[A-Za-z0-9][A-Za-z0-9._:\-]{0,79})\)|""?CorrelationId""?\s*[:=]\s*""?(?<id>[A-Za-z0-9][A-Za-z0-9._:\-]{0,79})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Builds the bundle. The log files written during the last <paramref name="days"/> calendar
    /// days (UTC, counting the day of <paramref name="now"/>) are taken newest first until
    /// <paramref name="maxBytes"/> is used up; a file that no longer fits is cut to its most recent
    /// lines. Missing or unreadable files are left out, so the bundle always holds at least the
    /// device info.
    /// </summary>
    public static async Task<byte[]> CreateAsync(string logFolder, string deviceInfo, DateTime now,
        int days = 3, long maxBytes = 10L * 1024 * 1024, CancellationToken ct = default)
    {
        var info = Encoding.UTF8.GetBytes(deviceInfo ?? "");
        var budget = maxBytes - info.Length - Overhead;

        // Newest first: when the budget runs out, what is cut is the oldest.
        var parts = new List<(string Name, byte[] Data)>();
        foreach (var file in RecentLogFiles(logFolder, now, days))
        {
            ct.ThrowIfCancellationRequested();
            if (budget <= 0) break;

            var text = await ReadRedactedAsync(file.FullName, ct).ConfigureAwait(false);
            if (text is null) continue;

            var data = Encoding.UTF8.GetBytes(text);
            if (data.Length > budget) data = KeepTail(data, (int)Math.Min(budget, int.MaxValue));
            if (data.Length == 0) continue;

            budget -= data.Length;
            parts.Add((file.Name, data));
        }

        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            await WriteEntryAsync(zip, DeviceInfoEntry, info, now, ct).ConfigureAwait(false);
            // Oldest first inside the archive, which reads naturally when it is unpacked.
            for (var i = parts.Count - 1; i >= 0; i--)
                await WriteEntryAsync(zip, "logs/" + parts[i].Name, parts[i].Data, now, ct).ConfigureAwait(false);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// The correlation id of the most recent log entry that carries one, from the newest log files
    /// of the last three days, or null when there is none.
    /// </summary>
    public static string? FindLastCorrelationId(string logFolder, DateTime now)
    {
        foreach (var file in RecentLogFiles(logFolder, now, 3))
        {
            try
            {
                using var stream = OpenShared(file.FullName);
                if (stream.Length > TailForCorrelation) stream.Seek(-TailForCorrelation, SeekOrigin.End);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                var tail = reader.ReadToEnd();
                var matches = CorrelationPattern.Matches(tail);
                if (matches.Count > 0) return matches[^1].Groups["id"].Value;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A file being rolled or locked is skipped; an older one may still have an id.
            }
        }
        return null;
    }

    /// <summary>The log files written since the start of the window, newest first.</summary>
    private static IEnumerable<FileInfo> RecentLogFiles(string logFolder, DateTime now, int days)
    {
        if (string.IsNullOrEmpty(logFolder) || !Directory.Exists(logFolder)) return Array.Empty<FileInfo>();

        var utc = now.Kind == DateTimeKind.Local ? now.ToUniversalTime() : now;
        // Whole days, so the window does not depend on the time of day the bundle is made.
        var since = utc.Date.AddDays(-(Math.Max(days, 1) - 1));
        try
        {
            return new DirectoryInfo(logFolder)
                .EnumerateFiles("*", SearchOption.TopDirectoryOnly)
                .Where(f => f.Extension is ".log" or ".txt" && f.LastWriteTimeUtc >= since)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<FileInfo>();
        }
    }

    /// <summary>The file line by line through <see cref="LogRedactor.FilterLine"/>; null when it can't be read.</summary>
    private static async Task<string?> ReadRedactedAsync(string path, CancellationToken ct)
    {
        try
        {
            await using var stream = OpenShared(path);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var sb = new StringBuilder();
            string? line;
            while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) != null)
            {
                var kept = LogRedactor.FilterLine(line);
                if (kept != null) sb.Append(kept).Append('\n');
            }
            return sb.ToString();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The logger keeps today's file open (shared), so it is read without locking it.</summary>
    private static FileStream OpenShared(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    /// <summary>The last <paramref name="max"/> bytes, starting at a line boundary.</summary>
    private static byte[] KeepTail(byte[] data, int max)
    {
        if (max <= 0) return Array.Empty<byte>();
        var start = data.Length - max;
        // Start after the next newline, so no line (or UTF-8 sequence) is cut in half.
        var newline = Array.IndexOf(data, (byte)'\n', start);
        if (newline < 0) return Array.Empty<byte>();
        return data[(newline + 1)..];
    }

    private static async Task WriteEntryAsync(ZipArchive zip, string name, byte[] data, DateTime now, CancellationToken ct)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        // ZIP can't hold dates before 1980; the bundle's own time is used for every entry.
        var stamp = now.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(now, DateTimeKind.Utc) : now;
        if (stamp.Year >= 1980) entry.LastWriteTime = stamp;
        await using var stream = entry.Open();
        await stream.WriteAsync(data, ct).ConfigureAwait(false);
    }
}
