using System.Net.NetworkInformation;

namespace AlveNix.Core.Support;

/// <summary>
/// Files reports. It sends them when there is a connection, keeps them on disk when there isn't, and
/// sends the queue the moment a connection returns. A report that couldn't reach the portal is never lost.
///
/// Nothing here knows what the caller's UI is. SubmitResult and the messages are ready to show, and
/// the detail goes to the logger.
/// </summary>
public class SupportService : IDisposable
{
    private readonly SupportClient _client;
    private readonly SupportEnvironment _env;
    private readonly SupportOutbox _outbox;
    private readonly CrashReporter? _crash;
    private readonly AlveNix.Core.Interfaces.ILoggerService _logger;
    private readonly Func<DateTimeOffset> _clock;
    private System.Threading.Timer? _timer;
    private bool _started;
    private readonly AlveNix.Core.Services.IdentitySession? _session;
    // Serialises sends, so a submit and a flush of the same queue never race on the outbox.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SupportService(SupportClient client, SupportEnvironment env, SupportOutbox outbox,
        AlveNix.Core.Interfaces.ILoggerService logger, CrashReporter? crash = null,
        Func<DateTimeOffset>? clock = null,
        AlveNix.Core.Services.IdentitySession? session = null)
    {
        _client = client;
        _env = env;
        _outbox = outbox;
        _logger = logger;
        _crash = crash;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _session = session;
    }

    // Once the user is signed in again, whatever queued up meanwhile is sent.
    private void OnAccessChanged()
    {
        if (_session?.IsSignedIn == true) RetryNow();
    }

    public SupportClient Client => _client;
    public SupportEnvironment Environment => _env;
    public SupportOutbox Outbox => _outbox;

    /// <summary>The queue changed (a send or a failure): the inbox refreshes rather than polling.</summary>
    public event Action? QueueChanged;

    /// <summary>Reports waiting: drives the badge on the settings entry.</summary>
    public int PendingCount => _outbox.Count;

    // --- Starting -----------------------------------------------------

    /// <summary>
    /// Starts sending the queue: promptly, whenever a connection returns, and on a timer while the app is
    /// open. Safe to call when there is nothing to send.
    /// </summary>
    public void Start()
    {
        if (_started)
            return;
        _started = true;

        // Subscriptions happen only once, guarded by _started. Dispose removes them.
        if (_session != null) _session.AccessChanged += OnAccessChanged;

        try
        {
            // .NET fires this on an OS thread whenever connectivity flips - no polling for it.
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or NotImplementedException or InvalidOperationException)
        {
            // No connectivity events on this platform: the timer below still gets the queue through.
        }

        // The first retry comes a little after launch, because the network may not be up yet.
        // After that it runs every RetryEvery. A flush returns at once when another one is
        // already running, so nothing needs coordinating.
        _timer = new Timer(_ => RetryNow(), null, TimeSpan.FromSeconds(20), RetryEvery);
    }

    /// <summary>
    /// Sends whatever is queued, now rather than at the next scheduled retry. Fire and forget -
    /// PendingCount is what the caller reads.
    /// </summary>
    public void RetryNow() => _ = RetryAsync();

    /// <summary>How often the queue is retried while the app is open.</summary>
    private static readonly TimeSpan RetryEvery = TimeSpan.FromMinutes(10);

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable)
            RetryNow();
    }

    /// <summary>Flushes a crash report (if one is waiting) and then the queue.</summary>
    private async Task RetryAsync()
    {
        try
        {
            if (_crash != null)
                await _crash.SendPendingAsync().ConfigureAwait(false);
            await FlushQueueAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, never its message.
            _logger.LogWarning("[Support] retry failed (" + ex.GetType().Name + ")");
        }
    }

    // --- Submitting ---------------------------------------------------

    /// <summary>
    /// Builds the ticket request for a draft without touching the network. It is filled with this
    /// installation's details and with the correlation id of the most recent log entry.
    /// </summary>
    public Task<AlveNix.Core.Support.CreateTicketRequest> BuildRequestAsync(ReportDraft draft)
        => Task.Run(() =>
        {
            var now = _clock().UtcDateTime;
            return new CreateTicketRequest
            {
                Type = draft.Type,
                Title = draft.Title.Trim(),
                Description = draft.Description.Trim(),
                Frequency = draft.Type == "problem" ? draft.Frequency : null,
                Product = _env.Product,
                AppVersion = _env.AppVersion,
                Platform = _env.Platform,
                OsVersion = _env.OsVersion,
                DeviceModel = _env.DeviceModel,
                CorrelationId = SupportLogBundle.FindLastCorrelationId(_env.LogFolder, now),
            };
        });

    /// <summary>
    /// Stores the report on disk first and then sends it. When sending fails, the queued copy is
    /// what a later flush picks up.
    /// </summary>
    public async Task<SubmitResult> SubmitAsync(ReportDraft draft, CancellationToken ct = default)
    {
        var baseRequest = await BuildRequestAsync(draft).ConfigureAwait(false);

        byte[]? logs = null;
        if (draft.AttachLogs)
        {
            try
            {
                // One point in time for the window, the file timestamps and the log id - three
                // calls to the clock can straddle midnight and empty the bundle.
                var now = _clock().UtcDateTime;
                logs = await SupportLogBundle.CreateAsync(_env.LogFolder, _env.DeviceInfoText(baseRequest.CorrelationId, now),
                         now, 3, 10L * 1024 * 1024, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The report still goes ahead without logs.
                _logger.LogWarning("[Support] log bundle failed (" + ex.GetType().Name + ")");
            }
        }

        PendingReport pending;
        try
        {
            // The report is written to disk before any network call. That is why a failed send can
            // always be picked up by a later flush.
            pending = _outbox.Enqueue(baseRequest, draft.Screenshot, draft.ScreenshotContentType, logs, _clock());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("[Support] could not write the report to disk (" + ex.GetType().Name + ")");
            return new SubmitResult(SubmitStatus.Rejected, null, "The report could not be saved on this device. Please try again.", null);
        }

        // Waiting here, unlike a flush, means a user's submit is never skipped when a flush holds
        // the gate; it queues behind it instead. The report is already on disk, so a cancellation
        // here leaves it for a later flush.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await ProcessAsync(pending, interactive: true, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
            // This is raised even when the send throws, so the badge and inbox always re-read the
            // count.
            QueueChanged?.Invoke();
        }
    }

    /// <summary>Sends every queued report, oldest first, until one can't be sent. Returns how many went out.</summary>
    public async Task<int> FlushQueueAsync(CancellationToken ct = default)
    {
        // A zero timeout returns at once when a submit or another flush holds the gate, so timer,
        // network and sign-in triggers never stack up behind each other.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false))
            return 0;
        var done = 0;
        try
        {
            var pruned = _outbox.Prune(_clock());
            if (pruned > 0)
                _logger.LogInformation($"[Support] dropped {pruned} report(s) older than 7 days");

            foreach (var pending in _outbox.List())
            {
                var result = await ProcessAsync(pending, interactive: false, ct).ConfigureAwait(false);
                // A report counts only when it went out with every attachment. One whose
                // attachment failed or is still waiting is still sent, but is not counted.
                if (result.Status == SubmitStatus.Sent && result.Warning == null)
                    done++;
                // Unreachable and NotAvailable say nothing about one report in particular, so the
                // loop stops instead of burning an attempt on each report behind it.
                if (result.Status is SubmitStatus.Queued or SubmitStatus.NotAvailable)
                    break;      // nothing behind it will go through either
            }
        }
        finally
        {
            _gate.Release();
            QueueChanged?.Invoke();
        }
        return done;
    }

    /// <summary>
    /// Creates the ticket if there isn't one, then uploads each attachment that's still pending.
    /// A queued send keeps a report the portal rate-limited or didn't authorise, and tries it again
    /// later. Any other refusal drops the report.
    /// </summary>
    private async Task<SubmitResult> ProcessAsync(PendingReport pending, bool interactive, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(pending.TicketId))
        {
            // Attempts counts only ticket creation. Attachment uploads after the ticket exists
            // don't raise it.
            pending.Attempts++;
            var created = await _client.CreateTicketAsync(pending.Request, ct).ConfigureAwait(false);

            switch (created.Outcome)
            {
                case SupportOutcome.Unreachable:
                    TrySave(pending);
                    return new SubmitResult(SubmitStatus.Queued, null, QueuedText, null);

                case SupportOutcome.NotAvailable:
                    // On a submit the user sees the message right away, so the copy is removed. A
                    // queued report is kept, in case reporting becomes available later.
                    if (interactive) _outbox.Remove(pending);
                    else TrySave(pending);
                    return new SubmitResult(SubmitStatus.NotAvailable, null, "Reporting isn't available yet. Please contact your company administrator.", null);

                // Only a background flush keeps a rate-limited or 401 report. On an interactive
                // submit, the same refusal falls through to the next case and the report is
                // dropped.
                case SupportOutcome.Rejected when !interactive && (created.IsRateLimited || created.Status == 401):
                    TrySave(pending);
                    return new SubmitResult(SubmitStatus.Queued, null, created.Error, null);

                case SupportOutcome.Rejected:
                    // Refused for good: the report is unusable.
                    _outbox.Remove(pending);
                    if (!interactive) _logger.LogWarning($"[Support] queued report refused ({created.Status}); dropped");
                    return new SubmitResult(SubmitStatus.Rejected, null, created.Error ?? "The report could not be sent.", null);
            }

            // A success without an id would leave TicketId empty, so every flush would create the
            // ticket again. Dropping the report avoids duplicates.
            if (created.Value == null || string.IsNullOrEmpty(created.Value.Id))
            {
                _outbox.Remove(pending);
                return new SubmitResult(SubmitStatus.Rejected, null, "TelnoTor did not confirm the report. Please try again.", null);
            }

            // The ticket id is saved before any upload, so a retry skips creation and only sends
            // the attachments still waiting.
            pending.TicketId = created.Value.Id;
            pending.Number = created.Value.Number;
            TrySave(pending);
            _logger.LogInformation("[Support] report created: " + pending.Number);
        }

        // Each attachment is tried on its own, so a refused screenshot doesn't hold back the logs.
        string? failure = null;
        var shot = await UploadAsync(pending, "screenshot", ct).ConfigureAwait(false);
        if (shot != null) failure = shot;
        var logs = await UploadAsync(pending, "logs", ct).ConfigureAwait(false);
        // When both attachments fail, the two messages are joined with a space, screenshot first.
        if (logs != null) failure = failure == null ? logs : failure + " " + logs;

        // Nothing is left to send, so the report leaves the queue.
        if (pending.ScreenshotFile == null && pending.LogsFile == null)
            _outbox.Remove(pending);

        return new SubmitResult(SubmitStatus.Sent, pending.Number, SentText(pending.Number), failure);
    }

    /// <summary>Uploads one attachment kind if its file is still there.</summary>
    private async Task<string?> UploadAsync(PendingReport pending, string kind, CancellationToken ct)
    {
        var screenshot = kind == "screenshot";
        var data = screenshot ? _outbox.ReadScreenshot(pending) : _outbox.ReadLogs(pending);
        var what = screenshot ? "screenshot" : "logs";

        // The file is gone: there is nothing left to send.
        if (data == null)
        {
            // Clearing the name makes the report count as finished once both attachments are gone.
            if (screenshot) pending.ScreenshotFile = null; else pending.LogsFile = null;
            return null;
        }

        var result = screenshot
            ? await _client.AttachAsync(pending.TicketId!, kind, data, pending.ScreenshotFile!,
                    pending.ScreenshotContentType ?? "image/png", ct).ConfigureAwait(false)
            : await _client.AttachAsync(pending.TicketId!, kind, data, "logs.zip", "application/zip",
                    ct).ConfigureAwait(false);

        // Not connected or not recognised: keep the attachment on disk for the next attempt.
        if (result.Outcome == SupportOutcome.Unreachable || result.Status == 401)
        {
            TrySave(pending);
            return $"The {what} will be added when you're back online.";
        }

        // Sent or refused, the attachment is done with either way.
        if (screenshot) pending.ScreenshotFile = null; else pending.LogsFile = null;
        TrySave(pending);
        return result.Ok ? null : $"The {what} could not be sent: {result.Error}";
    }

    // --- Text we show ------------------------------------------------

    public const string QueuedText = "Will be sent when you're back online.";
    public static string SentText(string? number)
        => "Thank you. Your report is " + number + ". We'll email you when we reply, and you can follow it in Help & feedback → My reports.";
    // --- Keeping the outbox intact -------------------------------------

    /// <summary>
    /// Rewrites a report's JSON, but only while its folder still exists. A report removed between
    /// a read and this write must not come back as an orphan folder holding only the JSON.
    /// </summary>
    private void TrySave(PendingReport pending)
    {
        try
        {
            // Checking the folder first keeps a report that was removed concurrently from coming
            // back as a folder holding only the JSON.
            if (Directory.Exists(pending.Folder))
                _outbox.Save(pending);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("[Support] could not update a queued report (" + ex.GetType().Name + ")");
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
            // The network unsubscribe can throw on the same platforms where subscribing did, so it
            // is wrapped the same way.
            if (_session != null) _session.AccessChanged -= OnAccessChanged;
        try { NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged; }
        catch { }
    }
}
