using AlveNix.Core.enums;
using AlveNix.Core.Models;
namespace AlveNix.Core.Interfaces;

/// <summary>
/// Nearly every read and write is scoped by accountId, so one account's rows never answer a query
/// for another.
/// </summary>
public interface IDataStore
{
    string ConnectionString { get; }

    Task InitializeAsync();
    Task<List<EmailMessage>> GetEmailsAsync(string folderPath, string accountId);    
    Task SaveEmailsAsync(IEnumerable<EmailMessage> emails, string accountId);
    Task<List<Folder>> GetFoldersAsync(string accountId);
    Task SaveFoldersAsync(IEnumerable<Folder> folders, string accountId);
    /// <summary>
    /// With unreadOnly false this counts every message in the folder.
    /// </summary>
    Task<int> GetEmailCountAsync(string folderPath, string accountId, bool unreadOnly = false);
    Task<int> GetUnreadEmailCountAsync(string folderPath, string accountId);
    /// <summary>
    /// Keyed by folder path, one entry per folder.
    /// </summary>
    Task<Dictionary<string, int>> GetUnreadCountsByFolderAsync(string accountId);
    /// <summary>
    /// IMAP UIDs are unique only within one folder, which is why UID-based calls always take a
    /// folder path as well.
    /// </summary>
    Task<List<uint>> GetEmailUidsAsync(string folderPath, string accountId);
    Task UpsertEmailsAsync(IEnumerable<EmailMessage> emails, string accountId);
    Task UpsertContactAsync(Contact contact, bool sentTo = false);
    Task<List<Contact>> GetContactSuggestionsAsync(string query);
    // ---- Contacts directory ----
    // The whole address book, optionally narrowed by `query`. `take` bounds it so a
    // six-figure mailbox can't paint tens of thousands of rows; 0 means no bound.
    Task<List<Contact>> GetContactsAsync(string query, int take);
    // The stored body of one message, and writing one back together with its attachments.
    Task<string> GetEmailBodyAsync(string accountId, string folderPath, uint uid);
    /// <summary>
    /// Writes the body together with its attachment list, so the stored attachments always match
    /// the stored body.
    /// </summary>
    Task UpdateEmailBodyAsync(string accountId, string folderPath, uint uid, string htmlBody, List<AttachmentInfo> attachments);
    // Up to `take` UIDs in a folder whose body isn't stored yet.
    Task<List<uint>> GetUidsWithoutBodyAsync(string accountId, string folderPath, int take);
    /// <summary>
    /// Deletes by the local row id, not by UID, so it works across folders in one call.
    /// </summary>
    Task DeleteEmailsByIdAsync(IEnumerable<string> emailIds);
    Task<List<string>> GetUniqueSendersAsync(string search, string accountId);
    Task<List<EmailMessage>> SearchEmailsAsync(string search, string accountId);
    Task<List<EmailMessage>> GetEmailsFromContactAsync(string contactName, string accountId);
    // The bodies are files now and the rows only pointers; without this a removed session
    // leaves its quarantine behind, which is its mail kept on a disk nobody is using.
    Task DeleteAccountDataAsync(string accountId);

    /// <summary>
    /// Rows older than the given time. GetUnsentEmailsAsync passes DateTime.MaxValue so that every
    /// row qualifies.
    /// </summary>
    Task<List<EmailMessage>> GetPendingOutboxEmailsAsync(DateTime olderThan);
    /// <summary>
    /// Everything still in the Outbox, recent or not. <see cref="GetPendingOutboxEmailsAsync"/>
    /// only looks back a few minutes — right for the periodic re-drive — but at startup every
    /// row still Queued/Sending is by definition interrupted, so the backstop has to see them
    /// all or a paused send stays "Sending" forever.
    /// </summary>
    Task<List<EmailMessage>> GetUnsentEmailsAsync()
        => GetPendingOutboxEmailsAsync(DateTime.MaxValue);
    /// <summary>
    /// An unconditional write. It can overwrite a transition another device already made, so
    /// claiming a send goes through TryTransitionStatusAsync instead.
    /// </summary>
    Task UpdateEmailStatusAsync(EmailMessage email);

    // Writes the row's current recipient fields. The fields (Cc/Bcc/To/From) are init-only,
    // so a client whose send crossed a re-deliver can't assign them onto what it refetched —
    // without this write-back its retry resends to a duplicated list (a repeated reply Cc).
    // A store that can't does nothing.
    Task UpdateRecipientsAsync(EmailMessage email)
        => Task.CompletedTask;

    // Puts sends an earlier run left mid-flight back in the queue and returns how many;
    // none by default.
    Task<int> RequeueInterruptedSendsAsync()
        => Task.FromResult(0);

    // Atomic gated status transition: set `to` only if the row currently holds `from`,
    // returning whether this call set it. The multi-device send claim (see GetUnsentEmailsAsync):
    // two remote clients can both see a Queued row, but only the one whose conditional update
    // flips it first gets true and goes on to send — the loser is refused, so one recipient
    // never receives two copies. Unlike the unconditional UpdateEmailStatusAsync this cannot
    // clobber a transition another device's worker already made.
    Task<bool> TryTransitionStatusAsync(string emailId, SendStatus from, SendStatus to);
    Task<List<EmailMessage>> SearchEmailsAdvancedAsync(SearchFilter filter, string accountId);
    Task<List<EmailMessage>> GetSoftDeletedEmailsAsync();

    Task<List<EmailSummary>> GetEmailSummariesAsync(string folderPath, string accountId, int page, int pageSize, bool unreadOnly = false, string? sortMode = null);
    Task<EmailMessage?> GetEmailByIdAsync(string id);

    /// <summary>
    /// The locally stored copy of a message the server knows by <paramref name="messageId"/>
    /// (the RFC 5322 Message-ID), or <see langword="null"/> when it isn't here.
    ///
    /// Reconciling sync works in UIDs, and a full reconcile looks at only the newest slice of
    /// a folder (<c>SyncRange</c>) — so a message that is still there, but older than that
    /// slice, is neither "new" nor "gone" and would never be catalogued. The server still
    /// knows it by its Message-ID, which is stable where its UID is not (a UID is the
    /// <i>folder's</i> to assign), so that is how the rest of the catalogue gets found again.
    /// </summary>
    Task<EmailMessage?> GetEmailByMessageIdAsync(string messageId);
    /// <summary>
    /// Bulk update by local id; an empty set changes nothing.
    /// </summary>
    Task UpdateReadStatusAsync(IEnumerable<string> ids, bool isRead);
    Task UpdateDeletedStatusAsync(IEnumerable<string> ids, bool isDeleted);
    Task<List<EmailSummary>> GetEmailSummariesFromContactAsync(string contactName, string accountId);
    /// <summary>
    /// UIDs are scoped to the folder and account, as IMAP assigns them per folder.
    /// </summary>
    Task DeleteEmailsByUidAsync(string folderPath, List<uint> uids, string accountId);
    /// <summary>
    /// Maps each UID in the folder to its stored read state.
    /// </summary>
    Task<Dictionary<uint, bool>> GetUidReadMapAsync(string folderPath, string accountId);
    /// <summary>
    /// Returns how many rows changed, which can be fewer than the UIDs passed if some aren't
    /// stored.
    /// </summary>
    Task<int> UpdateReadStatusByUidAsync(string folderPath, string accountId, IEnumerable<uint> uids, bool isRead);
    /// <summary>
    /// Returns the number of rows removed.
    /// </summary>
    Task<int> DeleteAllEmailsInFolderAsync(string folderPath, string accountId);
    Task<List<EmailMessage>> GetUncategorizedEmailsAsync(string accountId);
    Task UpdateEmailCategoriesAsync(IEnumerable<EmailMessage> emails);
    // Reads every message's vectors — pair with UpdateEmailPriorityAsync — so the priority prototype
    // can be recomputed without re-downloading anything. Kept separate from the category path because
    // it is the one thing the label migration needs and the category path would have to go without.
    Task<List<EmailMessage>> GetAllEmailsForPriorityReclassifyAsync(string accountId);
    /// <summary>
    /// Each tuple sets one message's priority flag by id, so messages absent from the list keep
    /// their current value.
    /// </summary>
    Task UpdateEmailPriorityAsync(IEnumerable<(string Id, bool IsPriority)> updates);

    // Updates the cached deadline + extraction timestamp for one message. Kept
    // separate from SaveEmailsAsync because it only touches the cache, never the
    // message body or read state — it runs for every message that goes through
    // the extractor, including ones whose deadline didn't change.
    Task UpdateDeadlineAsync(EmailMessage email);

    // The email's own persisted persona prediction and action-signal. Composed into
    // the predict-before-you-act context by email (MailClientStore.ProjectPredictionContext).
    Task UpdateFilingStateAsync(EmailMessage email);

    // Persist one reconcile-queue row — insert it or, keyed by its composite primary key,
    // replace it. The queue persists (v0114) so a re-sort that touches GBs of mail is
    // resumable: closing the app mid-pass leaves the completed messages done and the
    // unfinished ones to re-triage, rather than discarding the whole pass.
    Task UpsertFilingQueueItemAsync(AlveNix.Core.Records.FilingQueueItem item);

    // The whole queue, optionally only the still-actionable rows (not Done and not
    // Failed). The reconcile service loads the actionable rows on init to re-enqueue a
    // pass a previous session interrupted.
    Task<List<AlveNix.Core.Records.FilingQueueItem>> GetFilingQueueAsync(bool includeTerminal);

    // The messages still wearing their arrival category — the honest list of what
    // reconciliation hasn't reached yet.
    Task<List<EmailMessage>> GetUnreconciledFilingCandidatesAsync(string accountId, string folderPath, int take);

    // One pass's immediate thread-mates, seeded by the message's RFC 5322 threading
    // ids (In-Reply-To + References) and, as a fallback, its normalized subject.
    Task<List<EmailMessage>> GetThreadCandidatesAsync(string accountId, IReadOnlyCollection<string> threadIds, string? normalizedSubject, DateTime since, int take);

    // Export training data to CSV for retraining
    Task ExportTrainingDataToCsvAsync(string outputPath, int sampleSize = 500);

    // ==============================================================================
    // Semantic priority detection methods
    // ==============================================================================

    // Retrieves all emails that have embeddings (for vector search)
    Task<List<EmailMessage>> GetEmailsWithEmbeddingsAsync(string accountId);

    // Optimize database (compact file after large deletions)
    void OptimizeDatabase();
}
