using System.Collections.Concurrent;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.enums;
using MailKit;

namespace AlveNix.Core.Services;

/// <summary>
/// Keeps every account fresh while the app runs: works through the sync queue of
/// <see cref="BackgroundJobManager"/>, listens for new Inbox mail on each IMAP account (IDLE),
/// and polls as a backstop for servers and moments IDLE misses.
///
/// <see cref="Start"/> is safe to call again — after a wake or a network change it restarts the
/// listeners that stopped and queues a fresh Inbox sync for every account.
/// </summary>
public class BackgroundSyncService : IAsyncDisposable
{
    /// <summary>Every account's Inbox is queued this often even without an IDLE signal.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(2);

    /// <summary>The folder lists are read again this often.</summary>
    public static readonly TimeSpan FolderListInterval = TimeSpan.FromMinutes(15);

    /// <summary>How many Inbox bodies are fetched ahead after a sync, and how big each may be.</summary>
    public const int PrefetchCount = 20;
    public const int PrefetchMaxBytes = 512 * 1024;

    /// <summary>How many messages one categorisation job classifies.</summary>
    public const int CategorizeBatch = 100;

    private const string Inbox = "INBOX";

    private readonly AccountManagerService _accounts;
    private readonly EmailSyncService _sync;
    private readonly BackgroundJobManager _jobs;
    private readonly IDataStore _dataStore;
    private readonly ILoggerService _logger;
    private readonly MlEngineApiService? _ml;

    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _worker;
    private Task? _poller;
    private readonly ConcurrentDictionary<string, Task> _listeners = new(StringComparer.Ordinal);
    private DateTime _foldersReadUtc = DateTime.MinValue;

    public BackgroundSyncService(AccountManagerService accounts, EmailSyncService sync, BackgroundJobManager jobs,
        IDataStore dataStore, ILoggerService logger, MlEngineApiService? ml = null)
    {
        _accounts = accounts;
        _sync = sync;
        _jobs = jobs;
        _dataStore = dataStore;
        _logger = logger;
        _ml = ml;
    }

    /// <summary>Raised with the account id when that account's folder list was read from the server.</summary>
    public event Action<string>? FoldersUpdated;

    public bool IsRunning
    {
        get { lock (_gate) return _cts is { IsCancellationRequested: false }; }
    }

    public void Start()
    {
        CancellationToken token;
        lock (_gate)
        {
            if (_cts is not { IsCancellationRequested: false })
            {
                _cts = new CancellationTokenSource();
                token = _cts.Token;
                _worker = Task.Run(() => WorkAsync(token));
                _poller = Task.Run(() => PollAsync(token));
                _logger.LogInformation("[BackgroundSync] started.");
            }
            else
            {
                token = _cts.Token;
            }
        }

        foreach (var account in _accounts.Accounts.ToList())
        {
            if (_accounts.GetServiceForAccount(account.Id) is IImapEmailService imap)
            {
                _ = imap.ResumeIdleAsync(Inbox);
                var id = account.Id;
                // A listener that ended (removed account, refused password, stop) is started anew.
                if (!_listeners.TryGetValue(id, out var running) || running.IsCompleted)
                    _listeners[id] = Task.Run(() => ListenAsync(id, token));
            }
            _jobs.EnqueueFolderSync(account.Id, Inbox, true);
        }
    }

    public async Task StopAsync()
    {
        Task[] running;
        lock (_gate)
        {
            if (_cts == null) return;
            _cts.Cancel();
            running = new[] { _worker, _poller }.Concat(_listeners.Values).OfType<Task>().ToArray();
            _cts = null;
            _worker = null;
            _poller = null;
        }

        // IDLE ends only when told to; each account leaves it so its listener can see the stop.
        foreach (var account in _accounts.Accounts.ToList())
        {
            if (_accounts.GetServiceForAccount(account.Id) is IImapEmailService imap)
            {
                try { await imap.StopIdleAsync().WaitAsync(TimeSpan.FromSeconds(5)); }
                catch (Exception ex) { _logger.LogWarning($"[BackgroundSync] IDLE did not stop cleanly: {ex.GetType().Name}"); }
            }
        }

        try
        {
            await Task.WhenAll(running).WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("[BackgroundSync] some work was still running at stop.");
        }
        catch (Exception)
        {
            // The loops end by cancellation; their own failures were logged where they happened.
        }
        _listeners.Clear();
        _logger.LogInformation("[BackgroundSync] stopped.");
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        GC.SuppressFinalize(this);
    }

    // ───────────────────────────── queue worker ─────────────────────────────

    private async Task WorkAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            SyncJob? job;
            try
            {
                job = await _jobs.ReadNextSyncJobAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            if (job == null) break;

            try
            {
                await RunJobAsync(job, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                var kind = SyncBackoff.Classify(ex);
                if (kind == SyncFailureKind.Transient)
                    _logger.LogWarning($"[BackgroundSync] {job.Type} {job.FolderPath} failed: {ex.GetType().Name}");
                else
                    _logger.LogWarning($"[BackgroundSync] {job.Type} {job.FolderPath} stopped: {kind}");
            }
        }
    }

    private async Task RunJobAsync(SyncJob job, CancellationToken ct)
    {
        switch (job.Type)
        {
            case SyncJobType.FolderSync when !string.IsNullOrEmpty(job.FolderPath):
                if (!_accounts.Accounts.Any(a => a.Id == job.AccountId)) return;
                var added = await _sync.SynchronizeFolderAsync(job.AccountId, job.FolderPath, false);
                if (string.Equals(job.FolderPath, Inbox, StringComparison.OrdinalIgnoreCase))
                {
                    await _sync.PrefetchBodiesAsync(job.AccountId, Inbox, PrefetchCount, PrefetchMaxBytes, ct);
                    if (added > 0 && _ml?.IsAvailable(job.AccountId) == true)
                        _jobs.EnqueueBulkCategorize(job.AccountId);
                }
                break;

            case SyncJobType.RetryDeletes:
                await RetryDeletesAsync(ct);
                break;

            case SyncJobType.BulkCategorize:
                await CategorizeAsync(job.AccountId, ct);
                break;
        }
    }

    /// <summary>
    /// Messages deleted here while the server could not be reached are deleted there now; the
    /// local row goes once the server no longer has the message.
    /// </summary>
    private async Task RetryDeletesAsync(CancellationToken ct)
    {
        foreach (var row in await _dataStore.GetSoftDeletedEmailsAsync())
        {
            ct.ThrowIfCancellationRequested();
            var service = _accounts.GetServiceForAccount(row.AccountId);
            if (service == null)
            {
                // The account is gone, and with it the mailbox the row belonged to.
                if (!_accounts.Accounts.Any(a => a.Id == row.AccountId))
                    await _dataStore.DeleteEmailsByIdAsync(new[] { row.Id });
                continue;
            }

            try
            {
                if (row.Uid != 0) await service.DeleteMessageAsync(row.FolderPath, row.Uid);
                await _dataStore.DeleteEmailsByIdAsync(new[] { row.Id });
            }
            catch (Exception ex) when (ex is MessageNotFoundException or FolderNotFoundException)
            {
                await _dataStore.DeleteEmailsByIdAsync(new[] { row.Id });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning($"[BackgroundSync] a pending delete is still waiting: {ex.GetType().Name}");
            }
        }
    }

    private async Task CategorizeAsync(string accountId, CancellationToken ct)
    {
        if (_ml == null || !_ml.IsAvailable(accountId)) return;

        var done = new List<EmailMessage>();
        foreach (var email in (await _dataStore.GetUncategorizedEmailsAsync(accountId)).Take(CategorizeBatch))
        {
            if (ct.IsCancellationRequested) break;
            var result = await _ml.CategorizeAsync(email, ct);
            if (!result.Success || string.IsNullOrEmpty(result.Value)) continue;
            email.Category = result.Value;
            email.CategoryColor = MlEngineApiService.GetCategoryColor(result.Value);
            done.Add(email);
        }

        if (done.Count == 0) return;
        await _dataStore.UpdateEmailCategoriesAsync(done);
        _sync.NotifyFolderContentChanged(Inbox);
    }

    // ───────────────────────────── polling ─────────────────────────────

    private async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (DateTime.UtcNow - _foldersReadUtc >= FolderListInterval)
                {
                    _foldersReadUtc = DateTime.UtcNow;
                    foreach (var account in _accounts.Accounts.ToList())
                        await RefreshFolderListAsync(account.Id);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning($"[BackgroundSync] folder list refresh failed: {ex.GetType().Name}");
            }

            try
            {
                await Task.Delay(PollInterval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            foreach (var account in _accounts.Accounts.ToList())
                if (AllowsBackgroundTraffic(account.Id))
                    _jobs.EnqueueFolderSync(account.Id, Inbox, true);
        }
    }

    /// <summary>False while the OS has turned background network activity off for the account.</summary>
    private bool AllowsBackgroundTraffic(string accountId) =>
        _accounts.GetServiceForAccount(accountId) is not ImapEmailService { KeepAliveEnabled: false };

    private async Task RefreshFolderListAsync(string accountId)
    {
        try
        {
            await _sync.SynchronizeFoldersAsync(accountId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning($"[BackgroundSync] folders of an account could not be read: {ex.GetType().Name}");
            return;
        }

        try { FoldersUpdated?.Invoke(accountId); }
        catch (Exception ex) { _logger.LogWarning($"[BackgroundSync] a folder-list listener failed: {ex.GetType().Name}"); }
    }

    // ───────────────────────────── IDLE listeners ─────────────────────────────

    /// <summary>
    /// Waits for new Inbox mail on one account and queues a sync whenever it comes. A refused
    /// password ends the listener (waiting cannot fix it; the next <see cref="Start"/> after the
    /// password changed starts it again); other failures back off.
    /// </summary>
    private async Task ListenAsync(string accountId, CancellationToken ct)
    {
        var delay = TimeSpan.Zero;
        while (!ct.IsCancellationRequested)
        {
            if (!_accounts.Accounts.Any(a => a.Id == accountId)) return;
            if (_accounts.GetServiceForAccount(accountId) is not IImapEmailService imap) return;

            try
            {
                await imap.WaitForNewEmailsAsync(Inbox);
                delay = TimeSpan.Zero;
                if (!ct.IsCancellationRequested && AllowsBackgroundTraffic(accountId))
                    _jobs.EnqueueFolderSync(accountId, Inbox, true);
                continue;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                switch (SyncBackoff.Classify(ex))
                {
                    case SyncFailureKind.Authentication:
                        _logger.LogWarning("[BackgroundSync] the mail server refused the sign-in; listening stops until the account is updated.");
                        return;
                    case SyncFailureKind.Throttled:
                        delay = ImapEmailService.ThrottleDelay;
                        break;
                    default:
                        delay = SyncBackoff.NextTransientDelay(delay);
                        break;
                }
                _logger.LogWarning($"[BackgroundSync] listening for new mail paused: {ex.GetType().Name}");
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                await Task.Delay(SyncBackoff.WithJitter(delay, Random.Shared.NextDouble()), ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
