using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telnotor.Identity.Client;
using Telnotor.Logging;

namespace AlveNix.Core.Support;

/// <summary>
/// The client of the TelnoTor support desk on the Portal: creates reports, adds their files, lists
/// and opens the user's own reports, replies, and sends crash summaries. The paths are in
/// <see cref="SupportWire"/>; the base URL is <see cref="AlveNix.Core.AppData.ApiEndpoints.PortalApiUrl"/>.
///
/// It never throws for a failed call: every answer is a <see cref="SupportResult{T}"/> whose
/// <see cref="SupportResult{T}.Error"/> is ready to show. No answer at all (offline, timeout,
/// cancellation, a gateway error) is <see cref="SupportOutcome.Unreachable"/>, which the callers keep
/// for a later try; a refusal is <see cref="SupportOutcome.Rejected"/>; a Portal without the support
/// desk is <see cref="SupportOutcome.NotAvailable"/>.
/// </summary>
public class SupportClient
{
    /// <summary>
    /// The one set of JSON options for the wire and for what support keeps on disk (the outbox and
    /// the pending crash): camelCase, case-insensitive on read, nulls left out, and ids accepted as
    /// numbers or strings.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new FlexibleStringConverter() },
    };

    private const string OfflineText = "TelnoTor support can't be reached right now. Check the connection and try again.";
    private const string NotAvailableText = "Reporting isn't available yet. Please contact your company administrator.";
    private const string TooLargeText = "The file is too large. A screenshot can be up to 5 MB, logs and other files up to 10 MB.";

    private readonly HttpClient _http;
    private readonly string? _baseUrl;
    private readonly AlveNix.Core.Interfaces.ILoggerService? _logger;

    /// <summary>
    /// The app's client: the signed-in user's token on every call when a provider is given
    /// (<see cref="AlveNix.Core.Auth.BearerTokenHandler"/>, which also logs each call with its
    /// correlation id).
    /// </summary>
    public SupportClient(SupportEnvironment env, AlveNix.Core.Interfaces.ILoggerService logger,
        AlveNix.Core.Auth.IAccessTokenProvider? tokenProvider = null)
        : this(tokenProvider != null
                ? new HttpClient(new AlveNix.Core.Auth.BearerTokenHandler(tokenProvider))
                : new HttpClient(new AlveNix.Core.Auth.CorrelationLoggingHandler(new HttpClientHandler())),
               env, logger)
    {
        // Uploads are at most 10 MB; a minute covers that on a slow line.
        _http.Timeout = TimeSpan.FromSeconds(60);
    }

    /// <summary>
    /// A client over a given <see cref="HttpClient"/>; <paramref name="baseUrl"/>, when set, is used
    /// instead of the configured Portal address.
    /// </summary>
    public SupportClient(HttpClient http, SupportEnvironment env,
        AlveNix.Core.Interfaces.ILoggerService? logger = null, string? baseUrl = null)
    {
        _http = http;
        _logger = logger;
        _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl.Trim().TrimEnd('/');
        // Product and version only: enough for the desk to tell builds apart, nothing about the user.
        if (env != null && !string.IsNullOrWhiteSpace(env.AppVersion)
            && !_http.DefaultRequestHeaders.UserAgent.Any())
            _http.DefaultRequestHeaders.UserAgent.TryParseAdd($"AlveNix/{env.AppVersion} ({env.Product}; {env.Platform})");
    }

    /// <summary>Read on every call, so a configuration set after construction is picked up.</summary>
    private string BaseUrl => _baseUrl ?? AlveNix.Core.AppData.ApiEndpoints.PortalApiUrl.Trim().TrimEnd('/');

    /// <summary>Files a new report. The answer carries the ticket id and the number the user is told.</summary>
    public Task<SupportResult<TicketCreatedDto?>> CreateTicketAsync(CreateTicketRequest request, CancellationToken ct = default)
        => SendAsync<TicketCreatedDto>(HttpMethod.Post, SupportWire.TicketsPath,
            () => JsonContent.Create(request, options: Json), ticketScoped: false, ct);

    /// <summary>
    /// Adds a file to a ticket: <paramref name="kind"/> is "screenshot", "logs" or "file".
    /// The size limits are the server's; an oversized file comes back as Rejected (413).
    /// </summary>
    public Task<SupportResult<TicketAttachmentDto?>> AttachAsync(string ticketId, string kind, byte[] data,
        string fileName, string contentType, CancellationToken ct = default)
        => SendAsync<TicketAttachmentDto>(HttpMethod.Post, SupportWire.AttachmentsPath(ticketId), () =>
        {
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(kind ?? "file", Encoding.UTF8), "kind");
            var file = new ByteArrayContent(data ?? Array.Empty<byte>());
            file.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(contentType, out var type)
                ? type
                : new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            form.Add(file, "file", string.IsNullOrWhiteSpace(fileName) ? "file" : Path.GetFileName(fileName));
            return form;
        }, ticketScoped: true, ct);

    /// <summary>The signed-in user's reports.</summary>
    public Task<SupportResult<TicketListDto?>> GetMineAsync(CancellationToken ct = default)
        => SendAsync<TicketListDto>(HttpMethod.Get, SupportWire.MinePath, null, ticketScoped: false, ct);

    /// <summary>One report with its attachments and history.</summary>
    public Task<SupportResult<TicketDetailDto?>> GetTicketAsync(string ticketId, CancellationToken ct = default)
        => SendAsync<TicketDetailDto>(HttpMethod.Get, SupportWire.TicketPath(ticketId), null, ticketScoped: true, ct);

    /// <summary>Adds the user's message to a report. The answer is the new event, when the server sends it.</summary>
    public Task<SupportResult<TicketEventDto?>> ReplyAsync(string ticketId, string body, CancellationToken ct = default)
        => SendAsync<TicketEventDto>(HttpMethod.Post, SupportWire.RepliesPath(ticketId),
            () => JsonContent.Create(new { body }, options: Json), ticketScoped: true, ct);

    /// <summary>Sends one crash summary.</summary>
    public Task<SupportResult<CrashReceipt?>> SendCrashAsync(CrashSummary summary, CancellationToken ct = default)
        => SendAsync<CrashReceipt>(HttpMethod.Post, SupportWire.CrashesPath,
            () => JsonContent.Create(summary, options: Json), ticketScoped: false, ct);

    /// <param name="ticketScoped">A 404 on one ticket's path means that ticket is gone; on the
    /// other paths it means the Portal has no support desk.</param>
    private async Task<SupportResult<T?>> SendAsync<T>(HttpMethod method, string path, Func<HttpContent>? content,
        bool ticketScoped, CancellationToken ct) where T : class
    {
        var baseUrl = BaseUrl;
        if (string.IsNullOrEmpty(baseUrl))
            return new SupportResult<T?>(SupportOutcome.NotAvailable, null, NotAvailableText);

        var what = method.Method + " " + Describe(path);
        try
        {
            using var request = new HttpRequestMessage(method, baseUrl + path);
            if (content != null) request.Content = content();
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                if (string.IsNullOrWhiteSpace(body))
                    return new SupportResult<T?>(SupportOutcome.Ok, null, "", status);
                try
                {
                    return new SupportResult<T?>(SupportOutcome.Ok, JsonSerializer.Deserialize<T>(body, Json), "", status);
                }
                catch (JsonException)
                {
                    // A 200 that isn't ours - a captive portal or a proxy page - is no answer from
                    // the desk, so whatever was being sent stays queued.
                    _logger?.LogWarning($"[Support] {what}: unreadable answer ({status})");
                    return new SupportResult<T?>(SupportOutcome.Unreachable, null, OfflineText, status);
                }
            }

            _logger?.LogWarning($"[Support] {what} -> HTTP {status}");
            var serverText = MessageOf(body);
            return status switch
            {
                401 => new SupportResult<T?>(SupportOutcome.Rejected, null,
                    "Please sign in to TelnoTor again, then try once more.", status),
                403 => new SupportResult<T?>(SupportOutcome.Rejected, null,
                    serverText ?? "Your account can't send reports to TelnoTor.", status),
                404 when ticketScoped => new SupportResult<T?>(SupportOutcome.Rejected, null,
                    "This report could not be found.", status),
                404 or 501 => new SupportResult<T?>(SupportOutcome.NotAvailable, null, NotAvailableText, status),
                413 => new SupportResult<T?>(SupportOutcome.Rejected, null, TooLargeText, status),
                429 => new SupportResult<T?>(SupportOutcome.Rejected, null,
                    "Too many reports in a short time. Please try again in a few minutes.", status),
                // A gateway answering for a desk it couldn't reach: nothing conclusive about the report.
                502 or 503 or 504 => new SupportResult<T?>(SupportOutcome.Unreachable, null, OfflineText, status),
                _ => new SupportResult<T?>(SupportOutcome.Rejected, null,
                    serverText ?? $"TelnoTor support could not take this ({status}).", status),
            };
        }
        catch (OperationCanceledException)
        {
            // A timeout or a cancellation: nothing reached a decision, so it counts as no answer.
            return new SupportResult<T?>(SupportOutcome.Unreachable, null, OfflineText);
        }
        catch (HttpRequestException ex)
        {
            _logger?.LogWarning($"[Support] {what} failed ({ex.GetType().Name})");
            return new SupportResult<T?>(SupportOutcome.Unreachable, null, OfflineText);
        }
        catch (IOException ex)
        {
            _logger?.LogWarning($"[Support] {what} failed ({ex.GetType().Name})");
            return new SupportResult<T?>(SupportOutcome.Unreachable, null, OfflineText);
        }
    }

    /// <summary>The path with ticket ids left out, for the log.</summary>
    private static string Describe(string path)
    {
        var tail = path.StartsWith(SupportWire.TicketsPath + "/", StringComparison.Ordinal) && path != SupportWire.MinePath
            ? path[(SupportWire.TicketsPath.Length + 1)..]
            : null;
        if (tail is null) return path;
        var slash = tail.IndexOf('/');
        return SupportWire.TicketsPath + "/{id}" + (slash < 0 ? "" : tail[slash..]);
    }

    /// <summary>The server's "message" text from an error body, when it sends one.</summary>
    private static string? MessageOf(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(message.GetString()))
                return message.GetString();
        }
        catch (JsonException) { }
        return null;
    }
}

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
