using System.Collections.Concurrent;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;

namespace AlveNix.Core.Services;

/// <summary>
/// Brings the local store in line with the server, one folder at a time.
///
/// A folder sync catalogues the server's UIDs, drops local rows the server no longer has, fetches
/// the headers of the newest messages not yet stored (at most <see cref="SyncRange"/> per pass, the
/// rest follow in later passes), and takes over read state that changed on another device. Bodies
/// are not fetched here.
///
/// Listeners learn about it through <see cref="SyncCompleted"/> (every finished folder sync),
/// <see cref="FolderCountsChanged"/> (a folder's counts moved), <see cref="FolderContentChanged"/>
/// (a folder's list should be reloaded) and <see cref="OnNewEmailReceived"/> (new unread mail in
/// the Inbox after the first sync of it).
/// </summary>
public class EmailSyncService
{
    /// <summary>How many not-yet-stored messages one pass fetches, newest first.</summary>
    public const int SyncRange = 500;

    /// <summary>How many of the newest stored messages have their read state checked per pass.</summary>
    public const int FlagRange = 1000;

    public const string Inbox = "INBOX";

    private readonly AccountManagerService _accounts;
    private readonly IDataStore _dataStore;
    private readonly ILoggerService _logger;
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _folderGates = new(StringComparer.Ordinal);

    public EmailSyncService(AccountManagerService accounts, IDataStore dataStore, ILoggerService logger)
    {
        _accounts = accounts;
        _dataStore = dataStore;
        _logger = logger;
    }

    /// <summary>Raised with the folder path after every folder sync, whether or not anything changed.</summary>
    public event Action<string>? SyncCompleted;

    /// <summary>Raised with the account id and folder path when a folder's message or unread counts may have moved.</summary>
    public event Action<string, string>? FolderCountsChanged;

    /// <summary>Raised with the folder path when the open list of that folder should be reloaded.</summary>
    public event Action<string>? FolderContentChanged;

    /// <summary>Raised once per new unread Inbox message a sync brought in.</summary>
    public event Action<EmailMessage>? OnNewEmailReceived;

    public void NotifyFolderCountsChanged(string accountId, string folderPath)
    {
        try { FolderCountsChanged?.Invoke(accountId, folderPath); }
        catch (Exception ex) { _logger.LogWarning($"[Sync] a folder-count listener failed: {ex.GetType().Name}"); }
    }

    public void NotifyFolderContentChanged(string folderPath)
    {
        try { FolderContentChanged?.Invoke(folderPath); }
        catch (Exception ex) { _logger.LogWarning($"[Sync] a folder-content listener failed: {ex.GetType().Name}"); }
    }

    /// <summary>Reads the account's folder list from the server and stores it.</summary>
    public async Task<List<Folder>> SynchronizeFoldersAsync(string accountId)
    {
        var service = _accounts.GetServiceForAccount(accountId);
        if (service == null) return new List<Folder>();

        var folders = await service.GetFoldersAsync();
        await _dataStore.SaveFoldersAsync(folders, accountId);
        return folders;
    }

    /// <summary>
    /// Syncs one folder of one account. With <paramref name="fullReconcile"/> every message the
    /// server has and the store lacks is fetched, not only the newest <see cref="SyncRange"/>.
    /// Returns how many messages were added. Two syncs of the same folder never run at once; the
    /// second waits for the first and then finds little left to do.
    /// </summary>
    public async Task<int> SynchronizeFolderAsync(string accountId, string folderPath, bool fullReconcile)
    {
        if (UnifiedInbox.Is(accountId) || string.IsNullOrEmpty(folderPath)) return 0;
        var service = _accounts.GetServiceForAccount(accountId);
        if (service == null) return 0;

        var gate = _folderGates.GetOrAdd(accountId + "|" + folderPath, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        var added = 0;
        var changed = false;
        try
        {
            var local = (await _dataStore.GetEmailUidsAsync(folderPath, accountId)).ToHashSet();
            var server = await service.GetAllEmailUidsAsync(folderPath);
            var firstSync = local.Count == 0;

            // Gone from the server: moved or deleted elsewhere. Rows with UID 0 were never on the
            // server (local-only rows) and stay.
            var gone = local.Where(u => u != 0 && !server.Contains(u)).ToList();
            if (gone.Count > 0)
            {
                await _dataStore.DeleteEmailsByUidAsync(folderPath, gone, accountId);
                changed = true;
            }

            // New on the server: the newest first, so a big mailbox shows recent mail at once. With
            // a sync window (Settings) a folder's first sync brings down the window's mail only, and
            // later syncs what arrived above the newest stored message.
            var days = UserSettingsStore.GetSyncWindowDays();
            var newest = local.Count == 0 ? 0 : local.Max();
            var missing = server.Where(u => !local.Contains(u) && (days == 0 || u > newest)).OrderByDescending(u => u).ToList();
            var toFetch = fullReconcile ? missing : missing.Take(SyncRange).ToList();
            if (toFetch.Count > 0)
            {
                var fetched = firstSync && days > 0
                    ? await service.GetRecentEmailsAsync(folderPath, days)
                    : await service.GetEmailSummariesByUidAsync(folderPath, toFetch);
                foreach (var email in fetched)
                {
                    email.AccountId = accountId;
                    email.FolderPath = folderPath;
                    if (string.IsNullOrEmpty(email.Id)) email.GenerateId();
                }
                await _dataStore.UpsertEmailsAsync(fetched, accountId);
                await RememberSendersAsync(fetched, accountId);
                added = fetched.Count;
                changed |= added > 0;

                if (!firstSync && string.Equals(folderPath, Inbox, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var email in fetched.Where(e => !e.IsRead).OrderBy(e => e.ReceivedDate))
                    {
                        try { OnNewEmailReceived?.Invoke(email); }
                        catch (Exception ex) { _logger.LogWarning($"[Sync] a new-mail listener failed: {ex.GetType().Name}"); }
                    }
                }
            }

            // Read state set on another device: the server's \Seen wins for the newest rows.
            var kept = local.Where(server.Contains).OrderByDescending(u => u).Take(FlagRange).ToList();
            if (kept.Count > 0)
            {
                var seen = await service.GetSeenFlagsAsync(folderPath, kept);
                if (seen.Count > 0)
                {
                    var stored = await _dataStore.GetUidReadMapAsync(folderPath, accountId);
                    var nowRead = seen.Where(p => p.Value && stored.TryGetValue(p.Key, out var r) && !r).Select(p => p.Key).ToList();
                    var nowUnread = seen.Where(p => !p.Value && stored.TryGetValue(p.Key, out var r) && r).Select(p => p.Key).ToList();
                    if (nowRead.Count > 0)
                        changed |= await _dataStore.UpdateReadStatusByUidAsync(folderPath, accountId, nowRead, true) > 0;
                    if (nowUnread.Count > 0)
                        changed |= await _dataStore.UpdateReadStatusByUidAsync(folderPath, accountId, nowUnread, false) > 0;
                }
            }

            if (added > 0 || gone.Count > 0)
                _logger.LogInformation($"[Sync] {folderPath}: {added} new, {gone.Count} removed.");
        }
        finally
        {
            gate.Release();
        }

        if (changed)
        {
            NotifyFolderCountsChanged(accountId, folderPath);
            NotifyFolderContentChanged(folderPath);
        }
        try { SyncCompleted?.Invoke(folderPath); }
        catch (Exception ex) { _logger.LogWarning($"[Sync] a sync-completed listener failed: {ex.GetType().Name}"); }
        return added;
    }

    /// <summary>
    /// Fetches and stores the bodies of up to <paramref name="take"/> of the newest messages whose
    /// body isn't stored yet, so they open at once and can be searched offline.
    /// </summary>
    public async Task<int> PrefetchBodiesAsync(string accountId, string folderPath, int take, int maxBytes, CancellationToken ct)
    {
        var service = _accounts.GetServiceForAccount(accountId);
        if (service == null) return 0;

        var done = 0;
        foreach (var uid in await _dataStore.GetUidsWithoutBodyAsync(accountId, folderPath, take))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var (body, attachments) = await service.GetEmailBodyForPrefetchAsync(folderPath, uid, maxBytes, ct);
                await _dataStore.UpdateEmailBodyAsync(accountId, folderPath, uid, body, attachments);
                done++;
            }
            catch (MailKit.MessageNotFoundException)
            {
                // Gone meanwhile; the next sync removes the row.
            }
        }
        return done;
    }

    private async Task RememberSendersAsync(IEnumerable<EmailMessage> emails, string accountId)
    {
        // The account's own address (its Sent and Drafts mail) is not a contact.
        var own = _accounts.Accounts.FirstOrDefault(a => a.Id == accountId)?.EmailAddress;
        foreach (var email in emails)
        {
            if (!MimeKit.InternetAddressList.TryParse(email.From, out var list)) continue;
            foreach (var mailbox in list.Mailboxes)
            {
                if (string.IsNullOrWhiteSpace(mailbox.Address)
                    || string.Equals(mailbox.Address, own, StringComparison.OrdinalIgnoreCase)) continue;
                await _dataStore.UpsertContactAsync(new Contact
                {
                    EmailAddress = mailbox.Address.Trim().ToLowerInvariant(),
                    Name = mailbox.Name ?? string.Empty,
                    AccountId = accountId,
                    LastSeenUtc = email.ReceivedDate,
                });
            }
        }
    }
}
