namespace AlveNix.Core.Records;

using AlveNix.Core.Interfaces;

/// <summary>
/// Turns "filed", which a user does every hour of their day, into the one event worth interrupting
/// them for: the Portal actually knowing what the email was.
///
/// Hooking FilingService.Filed keeps this to the users who have the feature, and to filings into
/// a job workspace – which is where somebody is paying attention. A miss is not chased here.
/// </summary>
public sealed class JobWorkFollowUpService : IDisposable
{
    private readonly RecordsApiClient _api;
    private readonly RecordsSession _session;
    private readonly FilingService _filing;
    private readonly ILoggerService _logger;

    private readonly CancellationTokenSource _cts = new();

    public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan GiveUpAfter = TimeSpan.FromSeconds(45);

    /// <summary>The outcome, once there is one. Any thread.</summary>
    public event Action<Result>? Outcome;

    public sealed record Result(string Title, string Message, string? JobNo, bool NeedsAction, Guid WorkspaceId)
    {
        public string PortalUrl => JobWorkCardViewModel.PortalJobsUrl;
    }

    public JobWorkFollowUpService(RecordsApiClient api, RecordsSession session,
                                  FilingService filing, ILoggerService logger)
    {
        _api = api;
        _session = session;
        _filing = filing;
        _logger = logger;

        _filing.Filed += OnFiled;
    }

    // ---- The watcher ------------------------------------------------------

    /// <summary>
    /// Called by FilingService.Filed. Filtering here, on the desktop that did the filing, is what
    /// keeps non-jobwork users and filings outside a job workspace off the follow-up path entirely.
    /// </summary>
    private void OnFiled(FilingQueueItem item, string recordId)
    {
        if (!_session.IsJobWorkEnabled) return;

        var ws = _session.MasterData?.Workspace(item.TargetWorkspaceId);
        if (ws is null || !ws.IsJobWork) return;

        // Fire-and-forget: the filing call path does not wait on the portal; WatchAsync catches
        // its own failures.
        _ = WatchAsync(ws.Id, ws.Name, recordId, item.Subject, _cts.Token);
    }

    /// <summary>
    /// One user-triggered call every <see cref="PollEvery"/> until <see cref="GiveUpAfter"/> has passed.
    /// Bounded by the number of emails somebody just filed: nothing polls in the background and
    /// nothing retries overnight, so this cannot grow into a background sync. A give-up is only logged.
    /// </summary>
    public async Task WatchAsync(Guid workspaceId, string? workspaceName, string recordId,
                                 string subject, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + GiveUpAfter;

        try
        {
            // Polls at most about nine times (45 s / 5 s) per filed email, fewer when each call is
            // slow.
            while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
            {
                // known false means the portal has no way of producing an answer for this record,
                // as opposed to not having one yet.
                var (dto, known) = await _api.GetJobWorkFollowUpAsync(workspaceId, recordId, ct);

                if (dto is not null)
                {
                    // Raised on the polling thread; subscribers must marshal to the UI themselves.
                    Outcome?.Invoke(Describe(dto, workspaceId, workspaceName, subject));
                    return;
                }

                // Nothing changes the next answer, so stop rather than wait out the clock.
                if (!known) return;

                await Task.Delay(PollEvery, ct);
            }

            // Reached only when the deadline or cancellation ends the loop; the cancellation case
            // also logs this line.
            _logger.LogInformation($"[JobWork] record {recordId} not ingested within {GiveUpAfter.TotalSeconds:0}s — no toast");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning("[JobWork] follow-up failed: " + ex.Message);
        }
    }

    // ---- What to say ------------------------------------------------------

    /// <summary>
    /// Written for the filer, who knows the email but not the job. The subject is quoted so they
    /// know which of the emails they just filed is being talked about.
    /// </summary>
    public static Result Describe(JobWorkFollowUpDto dto, Guid workspaceId, string? workspaceName, string subject)
    {
        var what = Truncate(subject, 60);

        // No job number means the portal ingested the email but could not link it, which needs the
        // user's action.
        if (dto.JobNo is null)
            return new Result("Filed — needs a job",
                              $"\"{what}\" was filed to {workspaceName} but matched no job. Put it on a job in the Portal.",
                              null, true, workspaceId);

        if (dto.Proposal is { } p)
        {
            // Unknown kinds are shown as their raw value rather than dropped.
            var kind = p.Kind switch { "PoLines" => "PO lines", "Invoice" => "an invoice", "Payment" => "a payment",
                                       "Delivery" => "a delivery", "Quotation" => "a quotation", _ => p.Kind };
            // N0 formats with group separators and no decimals, e.g. 12345.6 becomes " (12,346)"
            // in an English culture.
            var amount = p.Amount is { } n ? $" ({n:N0})" : string.Empty;

            return new Result($"Linked to {dto.JobNo}",
                              $"\"{what}\" is on job {dto.JobNo}. The Portal read {kind}{amount} from it — review and accept.",
                              dto.JobNo, true, workspaceId);
        }

        return new Result($"Linked to {dto.JobNo}", $"\"{what}\" is on job {dto.JobNo} ({dto.Stage}).", dto.JobNo, false, workspaceId);
    }

    private static string Truncate(string? s, int max)
        => string.IsNullOrEmpty(s) ? "(no subject)" : s.Length <= max ? s : s[..(max - 1)] + "…";

    public void Dispose()
    {
        _filing.Filed -= OnFiled;
        // Cancel before Dispose so in-flight watchers see cancellation instead of an
        // ObjectDisposedException from the token source.
        _cts.Cancel();
        _cts.Dispose();
    }
}
