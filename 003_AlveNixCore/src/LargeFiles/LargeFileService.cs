using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using AlveNix.Core.Interfaces;

namespace AlveNix.Core.LargeFiles;

/// <summary>
/// Uploads one file to the server's own storage and gets back a link that works for
/// anyone with it. This is why a message can carry a 1 GB deliverable without the
/// mail server stalling on the file: the bytes never travel as a *message*.
/// </summary>
/// <remarks>
/// The file is streamed (nothing buffers the whole thing in memory — 1GB in RAM on
/// every compose would be a joke), and its length is declared up front.
/// </remarks>
public class LargeFileService
{
    /// <summary>Over this, a file is worth the trip to the server.</summary>
    public const long OfferAboveBytes = 18L * 1024 * 1024;

    /// <summary>How long the link should work when the sender didn't say. Two weeks is
    /// long enough for anyone whose mailbox clears; this app leans generous because an
    /// expired link is the one failure a recipient can't see coming.</summary>
    public const int DefaultDays = 14;

    readonly HttpClient _http;
    readonly ILoggerService _logger;
    readonly Func<string> _baseUrl;

    /// <summary>
    /// The app's instance: the Portal from ApiEndpoints, the user's access token on each upload,
    /// and no client timeout, since a 1 GB upload outlasts any fixed one (the caller's token stops it).
    /// </summary>
    public LargeFileService(ILoggerService logger, Auth.IAccessTokenProvider? tokenProvider = null)
        : this(logger,
               new HttpClient(tokenProvider is null ? new HttpClientHandler() : new Auth.BearerTokenHandler(tokenProvider))
               { Timeout = Timeout.InfiniteTimeSpan },
               () => AppData.ApiEndpoints.PortalApiUrl)
    {
    }

    /// <summary>
    /// The base URL is a function, so availability is re-read on every call rather than fixed once
    /// at construction.
    /// </summary>
    LargeFileService(ILoggerService logger, HttpClient http, Func<string> baseUrl)
    {
        _logger = logger;
        _http = http;
        _baseUrl = baseUrl;
    }

    /// <summary>A copy of the service for tests, with the network swapped for an
    /// in-memory handler and the address the app would otherwise have to find at
    /// runtime. Nothing about the upload changes — that is the point — only where the
    /// bytes go.</summary>
    public static LargeFileService ForTests(ILoggerService logger, HttpMessageHandler handler, string baseUrl)
        => new(logger, new HttpClient(handler), () => baseUrl);

    /// <summary>Whether there is anywhere to put a file right now.</summary>
    public bool IsAvailable => !string.IsNullOrEmpty(_baseUrl());

    /// <summary>
    /// Puts the file at <paramref name="path"/> on the server and returns the link plus
    /// what it points at. <c>null</c> on any failure, with the reason.
    /// </summary>
    public async Task<(LargeFileLink? Link, string? Error)> UploadAsync(
        string path, int days, IProgress<double> progress, CancellationToken ct = default)
    {
        // Checked before the file is touched, so an unreachable server is reported without ever
        // opening the stream.
        if (!IsAvailable)
            return (null, "TelnoTor isn't reachable right now, so the file can't be sent as a link.");

        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return (null, "The file is no longer there.");

            // The file name is escaped because it travels in the query string. Days is sent as
            // given; nothing here checks its range.
            var url = $"{_baseUrl().TrimEnd('/')}/portal/api/v1/me/large-files"
                    + $"?name={Uri.EscapeDataString(info.Name)}&days={days}";

            // FileShare.Read lets other readers keep the file open while it uploads. The 64 KB
            // buffer matches the chunk size of the copy loop.
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 64 * 1024, useAsync: true);
            using var body = new ProgressContent(file, info.Length, progress);
            body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The length comes from the FileInfo read above. Together with TryComputeLength, this
            // lets the request go out with a Content-Length instead of chunked.
            body.Headers.ContentLength = info.Length;

            using var resp = await _http.PutAsync(url, body, ct);
            // The body is read even on failure, because ErrorOf prefers the server's own message
            // over the status code.
            var json = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode) return (null, ErrorOf(json, resp.StatusCode));

            // A body that is the JSON literal null gives a null link with no error string.
            return (JsonSerializer.Deserialize<LargeFileLink>(json), null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation lands here. Any other OperationCanceledException,
            // such as a client timeout, falls through to the general catch below.
            return (null, "Upload stopped.");
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, never the message or the file path.
            _logger.LogWarning($"[LargeFiles] upload failed ({ex.GetType().Name})");
            return (null, "The file couldn't be uploaded. Check the connection and try again.");
        }
    }

    /// <summary>
    /// Falls back to the status wording when the body isn't JSON, has no "error" property, or that
    /// property is an empty string.
    /// </summary>
    static string ErrorOf(string body, HttpStatusCode status)
    {
        // The server's own message is usually the most useful thing to show. Otherwise
        // the status code at least says whether this is "not available" or "too big".
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err)
                && err.GetString() is { Length: > 0 } message)
                return message;
        }
        catch (JsonException) { /* not ours to read */ }

        // 404 and 413 get their own wording; every other status gets the generic retry message.
        return status switch
        {
            HttpStatusCode.NotFound => "TelnoTor can't send large files as links yet.",
            HttpStatusCode.RequestEntityTooLarge => "This file is larger than TelnoTor accepts.",
            _ => "TelnoTor couldn't take the file. Try again in a minute.",
        };
    }

    /// <summary>Streams the file and reports progress. The stream is forwarded in fixed
    /// chunks and the length is declared up front, which keeps the upload as one
    /// unbroken request instead of chunked transfer.</summary>
    sealed class ProgressContent : HttpContent
    {
        readonly Stream _source;
        readonly long _length;
        readonly IProgress<double>? _progress;

        public ProgressContent(Stream source, long length, IProgress<double>? progress)
        {
            _source = source;
            _length = length;
            _progress = progress;
        }

        protected override async Task SerializeToStreamAsync(Stream target, TransportContext? context)
        {
            var buffer = new byte[64 * 1024];
            long sent = 0;
            int lastReport = -1;
            int read;
            // No cancellation token is passed to the read, so the loop ends only at end of stream
            // or on an exception.
            while ((read = await _source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                sent += read;

                // One event per whole percent, not per 64 KB chunk — the UI re-renders
                // on every report and a 1 GB upload would otherwise do so sixteen
                // thousand times.
                int pct = (int)(sent * 100 / Math.Max(1L, _length));
                // Math.Max keeps a zero-length file from dividing by zero. For example, 500 MB of
                // 1 GB gives 524288000 * 100 / 1073741824 = 48.
                if (pct != lastReport)
                {
                    lastReport = pct;
                    // The reported value is a fraction from 0 to 1, not a percent, e.g. 0.488 for
                    // the example above.
                    _progress?.Report(sent / (double)Math.Max(1L, _length));
                }
            }
        }

        /// <summary>
        /// Reporting a known length is what lets HttpClient send Content-Length rather than chunked
        /// transfer.
        /// </summary>
        protected override bool TryComputeLength(out long len)
        {
            len = _length;
            return true;
        }
    }
}
