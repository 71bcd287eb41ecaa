using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telnotor.Identity.Client;
using Telnotor.Logging;

namespace AlveNix.Core.Support;

/// <summary>Generic outcome-carrying result.</summary>
public sealed record SupportResult<T>(SupportOutcome Outcome, T Value, string Error, int? Status = null)
{
    public bool Ok => Outcome == SupportOutcome.Ok;
    /// <summary>
    /// Rate limiting is judged only by an HTTP 429 status, whatever the Outcome is.
    /// </summary>
    public bool IsRateLimited => Status == 429;
}

/// <summary>
/// JSON number or string -> string, centralised so every DTO edge tolerant
/// (server may emit numeric or text ids).
/// </summary>
public sealed class FlexibleStringConverter : JsonConverter<string>
{
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String: return reader.GetString() ?? "";
            // Integers keep their exact digits. Other numbers fall back to double, so 1.5 becomes
            // "1.5", and very long values can lose precision.
            case JsonTokenType.Number: return reader.TryGetInt64(out var l) ? l.ToString(CultureInfo.InvariantCulture) : reader.GetDouble().ToString(CultureInfo.InvariantCulture);
            // A null id reads as an empty string, not as null, so DTO properties stay non-null.
            case JsonTokenType.Null: return "";
            default: throw new JsonException("Unexpected id token");
        }
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) => writer.WriteStringValue(value);
}

/// <summary>
/// One waiting report. Persisted as report.json.tmp then moved into place, so
/// a crash mid-write never leaves a half-written draft that would block send.
/// </summary>
public sealed class PendingReport
{
    public string Id { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public CreateTicketRequest Request { get; set; } = new();
    public string? ScreenshotFile { get; set; }
    public string? ScreenshotContentType { get; set; }
    public string? LogsFile { get; set; }
    public int Attempts { get; set; }
    public string? TicketId { get; set; }
    public string? Number { get; set; }
    [JsonIgnore]
    public string Folder { get; set; } = "";
}

/// <summary>
/// Local durable queue of reports that could not be sent.
/// </summary>
public class SupportOutbox
{
    public static readonly TimeSpan KeepFor = TimeSpan.FromDays(7);
    private const string ReportFile = "report.json";
    private readonly string _root;
    private readonly object _gate = new();

    public SupportOutbox(string root) => _root = root;
    public SupportOutbox(SupportEnvironment env) : this(env.PendingReportsFolder) { }

    public string Root => _root;

    public PendingReport Enqueue(CreateTicketRequest request, byte[]? screenshot, string? screenshotContentType, byte[]? logsZip, DateTimeOffset now)
    {
        lock (_gate)
        {
            // Id is the UTC time to the millisecond (17 digits), a dash, then the first 12 hex
            // digits of a new Guid, cut to 30 characters. Folder names sort by creation time, and
            // the Guid part keeps two reports in the same millisecond apart.
            var id = $"{now.UtcDateTime:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}"[..30];
            var folder = Path.Combine(_root, id);
            Directory.CreateDirectory(folder);

            var p = new PendingReport { Id = id, CreatedAt = now, Request = request, Folder = folder };
            // Empty or null attachments create no file and leave the name null. Read then returns
            // null for them.
            if (screenshot is { Length: > 0 })
            {
                // Any content type other than image/jpeg is stored under the .png name. A missing
                // type is also recorded as image/png.
                p.ScreenshotFile = screenshotContentType == "image/jpeg" ? "screenshot.jpg" : "screenshot.png";
                p.ScreenshotContentType = screenshotContentType ?? "image/png";
                File.WriteAllBytes(Path.Combine(folder, p.ScreenshotFile), screenshot);
            }
            if (logsZip is { Length: > 0 })
            {
                p.LogsFile = "logs.zip";
                File.WriteAllBytes(Path.Combine(folder, p.LogsFile), logsZip);
            }
            Save(p);
            return p;
        }
    }

    public void Save(PendingReport pending)
    {
        lock (_gate)
        {
            var target = Path.Combine(pending.Folder, ReportFile);
            var tmp = target + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(pending, SupportClient.Json));
            // Overwrites any earlier report.json in one move, so a reader never sees a
            // half-written draft. A crash before this line leaves only the .tmp file behind.
            File.Move(tmp, target, true);
        }
    }

    public IReadOnlyList<PendingReport> List()
    {
        lock (_gate)
        {
            if (!Directory.Exists(_root)) return Array.Empty<PendingReport>();
            var list = new List<PendingReport>();
            foreach (var dir in Directory.EnumerateDirectories(_root))
            {
                PendingReport? p = null;
                try
                {
                    var json = File.ReadAllText(Path.Combine(dir, ReportFile));
                    p = JsonSerializer.Deserialize<PendingReport>(json, SupportClient.Json);
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }

                if (p == null)
                {
                    // A folder without a readable report.json is deleted, including a folder whose
                    // write crashed before the move. One bad draft never stops the rest from
                    // listing.
                    TryDelete(dir); // corrupt or empty draft: discard, never block
                    continue;
                }
                // Folder is not serialized, so it is set again from the directory the draft was
                // read from. The queue can therefore be moved or renamed as a whole.
                p.Folder = dir;
                list.Add(p);
            }
            // Oldest first, so callers resend drafts in the order they were made.
            return list.OrderBy(x => x.CreatedAt).ToList();
        }
    }

    /// <summary>
    /// Each call rereads the whole queue from disk and may delete corrupt folders as a side effect.
    /// </summary>
    public int Count => List().Count;

    public byte[]? ReadScreenshot(PendingReport p) => Read(p, p.ScreenshotFile);
    public byte[]? ReadLogs(PendingReport p) => Read(p, p.LogsFile);

    static byte[]? Read(PendingReport p, string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var path = Path.Combine(p.Folder, name);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public void Remove(PendingReport p) { lock (_gate) TryDelete(p.Folder); }

    /// <summary>Drops drafts older than <see cref="KeepFor"/>. Returns removed count.</summary>
    public int Prune(DateTimeOffset now)
    {
        var removed = 0;
        // Each expired draft is removed under its own lock, not in one batch. A report enqueued
        // while this loop runs is not seen by it.
        foreach (var p in List())
            if (now - p.CreatedAt > KeepFor) { Remove(p); removed++; }
        return removed;
    }

    static void TryDelete(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
