using System.Net.Http.Headers;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Services;

namespace AlveNix.Core.Updates;

// Background update awareness. It NEVER installs or restarts anything — it
// only learns "something newer exists" and raises OfferChanged so the shell
// can communicate that.
//
// What it fetches is deliberately tiny and safe to be interested in:
//   * one static manifest (ReleaseManifestVerifier: signed, fail-closed),
//   * and ONE installer, and only AFTER the manifest verified and a strictly
//     newer, non-superseded build exists for this platform.
// No fingerprint or personal data is transmitted: the request is a bare
// unauthenticated GET of two deployment-made URLs. A build that cannot
// verify never gets as far as a download.
//
// Every failure (offline, DNS, TLS, malformed JSON, missing signature) is
// contained: it logs through ILoggerService and leaves the current offer
// untouched. Canceling any in-flight request is always allowed.
public sealed class UpdateCheckService : IDisposable
{
    // The manifest is a tiny document; cap it too so a misbehaving origin
    // cannot make a machine buffer something unbounded before we see it's
    // garbage. Signature verification comes after this bound.
    const long MaxManifestBytes = 256 * 1024;

    /// <summary>
    /// Empty platform string turns the whole service off: IsSupported gates Start and
    /// CheckNowAsync.
    /// </summary>
    readonly IUpdatePlatform _platform;
    readonly ILoggerService _logger;
    readonly UpdateCheckOptions _options;
    readonly HttpClient _http;
    /// <summary>
    /// True only when this instance built the client itself, so Dispose never disposes a client
    /// handed in by the caller.
    /// </summary>
    readonly bool _ownsHttp;
    /// <summary>
    /// Cancelled by Dispose; that ends the background loop, which catches the cancellation quietly.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// One permit: a manual CheckNowAsync and the timer loop never run a check at the same time, so
    /// CurrentOffer and OfferChanged see one writer.
    /// </summary>
    readonly SemaphoreSlim _checkGate = new(1, 1);
    int _started;

    /// <summary>
    /// The owned client has no overall timeout; each request is bounded by its own token instead
    /// (ManifestTimeout for the manifest).
    /// </summary>
    public UpdateCheckService(IUpdatePlatform platform, ILoggerService logger)
        : this(platform, logger, UpdateCheckOptions.ForThisApp(),
               new HttpClient { Timeout = Timeout.InfiniteTimeSpan }, ownsHttp: true) { }

    public UpdateCheckService(
        IUpdatePlatform platform, ILoggerService logger, UpdateCheckOptions options, HttpClient http)
        : this(platform, logger, options, http, ownsHttp: false) { }

    UpdateCheckService(
        IUpdatePlatform platform, ILoggerService logger,
        UpdateCheckOptions options, HttpClient http, bool ownsHttp)
    {
        _platform = platform;
        _logger = logger;
        _options = options;
        _http = http;
        _ownsHttp = ownsHttp;
    }

    public UpdateCheckOptions Options => _options;

    /// <summary>False on platforms with no registered installer target.
    /// Nothing may even fetch the manifest.</summary>
    public bool IsSupported => !string.IsNullOrEmpty(_platform.Platform);

    public UpdateOffer? CurrentOffer { get; private set; }

    /// <summary>Raised when <see cref="CurrentOffer"/> changes. Subscribers
    /// marshal to their UI thread (the call site is a background loop).</summary>
    public event Action? OfferChanged;

    /// <summary>Begin periodic awareness checks. Idempotent; a no-op on
    /// unsupported platforms. Never downloads anything on its own.</summary>
    public void Start()
    {
        // Exchange sets the flag atomically, so a second or concurrent Start sees 1 and returns
        // without a second loop.
        if (!IsSupported || Interlocked.Exchange(ref _started, 1) == 1)
        {
            return;
        }

        // Fire-and-forget; RunLoopAsync catches everything itself, so no exception is left
        // unobserved.
        _ = RunLoopAsync(_stop.Token);
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // Jitter-free fixed schedule; the window is large and the fetch tiny,
        // so there is no thundering herd to smear. First look is shortly
        // after start so a fresh launch can already know.
        try
        {
            // Cancelling during the first delay ends the loop before any request is made.
            await Task.Delay(_options.FirstCheckDelay, ct).ConfigureAwait(false);
            await CheckNowAsync(ct).ConfigureAwait(false);

            // PeriodicTimer does not queue missed ticks, so a check that runs longer than
            // CheckInterval never causes back-to-back catch-up checks.
            using var timer = new PeriodicTimer(_options.CheckInterval);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                await CheckNowAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Already isolated per check; this is belt-and-braces so the
            // loop can never silently die without a log line.
            _logger.LogWarning("[Update] check loop stopped: " + ex.GetType().Name);
        }
    }

    /// <summary>Fetch, verify and evaluate once, now. Returns the resulting
    /// offer, or null.</summary>
    public async Task<UpdateOffer?> CheckNowAsync(CancellationToken ct = default)
    {
        if (!IsSupported)
        {
            return null;
        }

        // Waiting honours ct, so a cancelled caller never takes the permit and the finally never
        // releases one it did not take.
        await _checkGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var fetch = await FetchManifestAsync(ct).ConfigureAwait(false);
            if (fetch.Outcome != FetchOutcome.Verified)
            {
                // Offline / unreachable / not-signed / invalid are all
                // expected states: log the category, keep what we had.
                _logger.LogInformation($"[Update] manifest {fetch.Outcome}: {fetch.Detail}");
                // A failed fetch returns the previous offer rather than null, so callers cannot
                // read a transient outage as "up to date".
                return CurrentOffer;
            }

            var offer = UpdatePolicy.Evaluate(
                fetch.Manifest!, _options.Product, _platform.Platform, _platform.CurrentVersion);

            _logger.LogInformation(offer is null
                ? $"[Update] up to date ({_platform.CurrentVersion})"
                : $"[Update] {offer.Release.Version} available (running {_platform.CurrentVersion}, " +
                  $"required={offer.IsRequired})");

            // Raise the event only on a real change, so a periodic check that finds the same build
            // does not make the shell re-announce it.
            if (!SameOffer(offer, CurrentOffer))
            {
                CurrentOffer = offer;
                OfferChanged?.Invoke();
            }
            return offer;
        }
        catch (OperationCanceledException)
        {
            // Cancellation reports the last known offer; the gate is still released by the
            // finally.
            return CurrentOffer;
        }
        finally
        {
            _checkGate.Release();
        }
    }

    /// <summary>
    /// Offers are equal when version, hash and required flag agree; a re-signed manifest with the
    /// same build is no change.
    /// </summary>
    static bool SameOffer(UpdateOffer? a, UpdateOffer? b)
    {
        if (a is null)
        {
            return b is null;
        }

        return b is not null
            && a.IsRequired == b.IsRequired
            && a.Release.Version == b.Release.Version
            && a.Release.Sha256 == b.Release.Sha256;
    }

    /// <summary>
    /// GET ManifestUrl and run it through the fail-closed verifier.
    /// Never used to install.
    /// </summary>
    public async Task<ManifestFetch> FetchManifestAsync(CancellationToken ct = default)
    {
        string json;
        try
        {
            // Linked source: the caller's token and the manifest timeout both cancel; the catch
            // below tells them apart.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(_options.ManifestTimeout);

            using var request = new HttpRequestMessage(HttpMethod.Get, _options.ManifestUrl);
            // no-cache asks intermediaries to revalidate, so a newly published manifest is not
            // hidden behind a stale cached copy.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // Deliberately no cookies, no version, no machine identifier,
            // no custom header — this is a static-file GET, nothing more.

            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return new ManifestFetch(FetchOutcome.Unreachable, null, $"HTTP {(int)response.StatusCode}");
            }

            // Early reject when the server declares the size; a missing Content-Length falls
            // through to the counted loop below.
            if (response.Content.Headers.ContentLength is > MaxManifestBytes)
            {
                return new ManifestFetch(FetchOutcome.Invalid, null, "manifest too large");
            }

            await using var stream = await response.Content
                .ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int n;
            while ((n = await stream.ReadAsync(chunk, timeout.Token).ConfigureAwait(false)) > 0)
            {
                buffer.Write(chunk, 0, n);
                // Checked after each chunk, so at most one 16 KiB chunk past the cap is buffered
                // before rejecting.
                if (buffer.Length > MaxManifestBytes)
                {
                    // An unbounded origin is simply a bad origin.
                    return new ManifestFetch(FetchOutcome.Invalid, null, "manifest too large");
                }
            }
            json = System.Text.Encoding.UTF8.GetString(buffer.ToArray());
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new ManifestFetch(FetchOutcome.Unreachable, null, "timed out");
        }
        catch (HttpRequestException ex)
        {
            return new ManifestFetch(FetchOutcome.Unreachable, null, ex.Message);
        }
        catch (IOException ex)
        {
            return new ManifestFetch(FetchOutcome.Unreachable, null, ex.Message);
        }

        // Reached only with the whole body read; the verifier decides validity, and any non-valid
        // status becomes Invalid with no manifest.
        var verification = ReleaseManifestVerifier.Verify(json, _options.TrustedKeys);
        return verification.IsValid
            ? new ManifestFetch(FetchOutcome.Verified, verification.Manifest, "ok")
            : new ManifestFetch(FetchOutcome.Invalid, null, $"{verification.Status}: {verification.Detail}");
    }

    /// <summary>
    /// Download and verify ONE installer. Only called after the manifest
    /// already verified and named a newer build: the installer URL and its
    /// hash both come from that signed document, never constructed here.
    /// The file is hashed and CONFIRMED BEFORE it exists at its final path,
    /// so nothing can observe a half-trusted installer. Cancel removes the
    /// partial file and reports <see cref="DownloadOutcome.Canceled"/>.
    /// </summary>
    public async Task<UpdateDownload> DownloadAsync(
        ReleaseEntry release, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var finalPath = UpdateDownload.DownloadPath(release.Version);
        // The download folder may not exist on a first run; CreateDirectory does nothing if it
        // already does.
        Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);

        // Already present and confirmed (a prior run of this same build):
        // do not re-download, just check agreement.
        if (File.Exists(finalPath) && await FileMatchesAsync(finalPath, release, ct).ConfigureAwait(false))
        {
            return new UpdateDownload(DownloadOutcome.Verified, finalPath, release.Sha256, release.Size);
        }

        // All bytes go to a side file; the final path only ever receives a file that passed the
        // checks.
        var partial = finalPath + ".download";
        var accepted = false;
        // Counted separately so a length mismatch is caught even when the hash alone would not
        // reveal a short read.
        long written = 0;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, release.Url);
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return UpdateDownload.Failed(DownloadOutcome.Failed, $"HTTP {(int)response.StatusCode}");
            }

            await using var source = await response.Content
                .ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var temp = new FileStream(
                partial, FileMode.Create, FileAccess.Write, FileShare.None);
            using var algorithm = System.Security.Cryptography.IncrementalHash
                .CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);

            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await temp.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                algorithm.AppendData(buffer, 0, read);
                written += read;
                // Reported against the manifest's declared size (the only
                // size we are ever told), capped below 1.0: a confirmed
                // file is "verified", not "downloaded".
                progress?.Report(release.Size > 0 ? Math.Min(written / (double)release.Size, 0.99) : 0);
            }

            var actual = Convert.ToHexStringLower(algorithm.GetHashAndReset());
            // Both must agree: exact byte count and the signed SHA-256.
            if (written != release.Size
                || !ReleaseManifestVerifier.HashMatches(actual, release.Sha256))
            {
                return UpdateDownload.Failed(
                    DownloadOutcome.Mismatched,
                    "the downloaded bytes did not match the signed manifest");
            }

            await temp.FlushAsync(ct).ConfigureAwait(false);
            // Closed before Move because the stream was opened with FileShare.None and would block
            // the rename.
            temp.Close();

            // Publish only now that agreement is confirmed.
            if (File.Exists(finalPath))
            {
                // Replaces a final file that failed FileMatchesAsync earlier; a failed delete
                // surfaces as an IOException from Move below.
                TryDelete(finalPath);
            }
            File.Move(partial, finalPath);
            // Set only after the move, so the finally never deletes the published file, and a
            // failed move still deletes the partial.
            accepted = true;
            return new UpdateDownload(DownloadOutcome.Verified, finalPath, actual, written);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Canceling a download is always allowed and must not leave a
            // half-trusted installer behind.
            return new UpdateDownload(DownloadOutcome.Canceled, null, null, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            return UpdateDownload.Failed(DownloadOutcome.Failed, ex.Message);
        }
        finally
        {
            // Runs on every early return too: HTTP failure, mismatch, cancellation and I/O errors
            // all remove the partial file.
            if (!accepted)
            {
                // Nothing that failed its hash, or that was abandoned,
                // survives under any name.
                TryDelete(partial);
            }
        }
    }

    static async Task<bool> FileMatchesAsync(string path, ReleaseEntry release, CancellationToken ct)
    {
        try
        {
            // Cheap size check first, so a wrong-sized file is rejected without hashing it.
            if (new FileInfo(path).Length != release.Size)
            {
                return false;
            }

            await using var stream = File.OpenRead(path);
            var actual = await ReleaseManifestVerifier.Sha256HexAsync(stream, ct).ConfigureAwait(false);
            return ReleaseManifestVerifier.HashMatches(actual, release.Sha256);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        // Cancel before Dispose so the loop observes cancellation; the gate semaphore is left as
        // is.
        _stop.Cancel();
        _stop.Dispose();
        if (_ownsHttp)
        {
            _http.Dispose();
        }
    }
}
