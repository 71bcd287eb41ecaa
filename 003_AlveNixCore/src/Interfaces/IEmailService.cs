using AlveNix.Core.Models;
using MimeKit;

namespace AlveNix.Core.Interfaces;

/// <summary>
/// Service for email operations including IMAP and SMTP functionality.
/// </summary>
public interface IEmailService
{
    /// <summary>
    /// Reflects the connection as it stands now; callers check it before relying on server-only
    /// calls.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Sets the email credentials for the service.
    /// Required for device-switching scenarios where the service is reinitialized.
    /// </summary>
    /// <param name="account">Account with credentials</param>
    void SetCredentials(EmailAccount account);

    /// <summary>Returns the account credentials set via SetCredentials. May be null if not yet set.</summary>
    EmailAccount GetAccount();

    /// <summary>
    /// Takes the account directly, while SetCredentials only stores one for a later
    /// reinitialisation.
    /// </summary>
    Task InitializeAsync(EmailAccount account);
    Task ConnectAsync();

    /// <summary>Returns true if the IMAP server allows opening the specified folder.
    /// Used for SELECT-probing folders the server has dropped from LIST responses.</summary>
    Task<bool> CanOpenFolderAsync(string folderPath);

    Task<List<Folder>> GetFoldersAsync();

    Task<List<Folder>> GetFoldersForSyncAsync();
    Task<string> GetJunkFolderAsync();
    Task<string> GetSentFolderAsync();
    Task<string> GetArchiveFolderAsync();
    Task CreateFolderAsync(string fullPath);
    Task CreateFolderAsync(string folderName, string parentPath);
    /// <summary>
    /// Only the last path segment changes; the folder keeps its parent.
    /// </summary>
    Task RenameFolderAsync(string oldPath, string newLeafName);
    Task DeleteFolderAsync(string folderPath);
    /// <summary>
    /// The server's hierarchy separator, needed to join a parent path and a leaf name the way that
    /// server expects.
    /// </summary>
    char GetPathDelimiter();
    Task<(string Body, List<AttachmentInfo> Attachments)> GetEmailBodyAsync(string folderPath, uint uid);
    /// <summary>
    /// onTextReady may receive the text before the attachments are known; the returned tuple holds
    /// the full result.
    /// </summary>
    Task<(string Body, List<AttachmentInfo> Attachments)> GetEmailBodyAsync(string folderPath, uint uid, Action<string>? onTextReady, CancellationToken cancellationToken);
    /// <summary>
    /// maxBytes bounds how much a background prefetch pulls for one message.
    /// </summary>
    Task<(string Body, List<AttachmentInfo> Attachments)> GetEmailBodyForPrefetchAsync(string folderPath, uint uid, int maxBytes, CancellationToken cancellationToken);
    Task<List<EmailMessage>> GetEmails(string folderName, int count);

    /// <summary>
    /// Fetches the UIDs of every message in the folder (server-side UID SEARCH ALL). Used by the
    /// full reconcile: it samples a slice for fetching but must catalogue every UID, so a message
    /// that stays misfiled, outside the slice, is still found and filed (metadata-assisted, no body).
    /// </summary>
    Task<HashSet<uint>> GetAllEmailUidsAsync(string folderName);

    /// <summary>
    /// Fetches light <see cref="EmailMessage" /> metadata for a specific set of UIDs in one folder.
    /// Reads only headers (subject, from, date, flags), no bodies — cheap enough to run on every
    /// open. Used by reconciling sync to catch ABOVE the newest local UID, where a destination
    /// folder (e.g. iCloud's "Archive") assigns new UIDs to rows it already holds.
    /// </summary>
    Task<List<EmailMessage>> GetEmailSummariesByUidAsync(string folderName, IEnumerable<uint> uids);

    /// <summary>
    /// Fetches light <see cref="EmailMessage" /> metadata for every message dated within the last
    /// <paramref name="days"/> days (IMAP <c>SEARCH SINCE</c>), no bodies. Used by the manual
    /// deep range sync so the app can find — and reconcile — emails from a specific window even
    /// when the newest slice and the local newest-UID catch-up can't reach them.
    /// </summary>
    Task<List<EmailMessage>> GetRecentEmailsAsync(string folderName, int days);

    /// <summary>
    /// Unlike AppendSentMessageAsync, the target folder is not named by this contract.
    /// </summary>
    Task AppendMessageAsync(MimeMessage message);

    /// <summary>
    /// Appends a freshly-sent message to this account's Sent folder on the IMAP server.
    /// </summary>
    Task AppendSentMessageAsync(MimeMessage message);
    /// <summary>
    /// An index of -1 means no remembered part index is supplied, leaving the file name to identify
    /// the part.
    /// </summary>
    Task DownloadAttachmentAsync(string folderPath, uint emailUid, string fileName, string savePath, int index = -1);

    /// <summary>
    /// Retrieves the raw bytes for an attachment — no temp file, no system prompt.
    /// Used when the attachment will be held in memory (e.g. compose window attachments).
    /// </summary>
    Task<byte[]> DownloadAttachmentBytesAsync(string folderPath, uint emailUid, string fileName, int index = -1);
    /// <summary>
    /// The UID is only meaningful together with sourceFolderPath, because UIDs are per folder.
    /// </summary>
    Task MoveMessageAsync(uint uid, string sourceFolderPath, string destinationFolderPath);
    Task DeleteMessageAsync(string folderPath, uint uid);

    /// <summary>
    /// Removes for good a saved draft that a newer save replaced, where Delete moves mail to Trash:
    /// the message with that UID, or every copy in the account's Drafts folder that carries the Message-ID.
    /// </summary>
    Task DeleteDraftAsync(string folderPath, uint uid);
    Task DeleteDraftAsync(string messageId);

    /// <summary>
    /// Mark a message as read (adds the \Seen flag on the IMAP server).
    /// Must be called from the IMAP persistent thread when one is available (i.e. not in import phase).
    /// </summary>
    Task MarkAsReadAsync(string folderPath, uint uid);

    /// <summary>
    /// Mark a message as unread (removes the \Seen flag on the IMAP server).
    /// Must be called from the IMAP persistent thread when one is available (i.e. not in import phase).
    /// </summary>
    Task MarkAsUnreadAsync(string folderPath, uint uid);

    /// <summary>
    /// Server-side read state (\Seen) for the given UIDs in one folder, taken from the live mailbox
    /// object. Authoritative — unlike the local cache, which can lag behind when mail was read on
    /// another device — so the sync that runs just before an open can bring the cache in line first
    /// and the badge stops flickering. Empty result if the connection isn't up.
    /// </summary>
    Task<Dictionary<uint, bool>> GetSeenFlagsAsync(string folderPath, IEnumerable<uint> uids);

    /// <summary>
    /// Permanently deletes all messages in <paramref name="folderPath"/> on the IMAP server,
    /// used to keep server Trash / Junk from growing forever next to the mostly-empty
    /// soft-delete archive. Returns the number of messages expunged. A non-destructive
    /// no-op on read-only mailboxes.
    /// </summary>
    Task<int> EmptyFolderAsync(string folderPath);

    /// <summary>
    /// Fetches the raw RFC 822 source of a message for sender auditing. Separate from
    /// GetEmailBodyAsync so audit can keep the on-disk MIME cache capped while completed-thread
    /// audits still benefit from durable raw-message reuse.
    /// </summary>
    Task<byte[]> GetRawMessageAsync(string folderPath, uint uid, CancellationToken cancellationToken = default);

    // ---- Portal (server) search ----
    //
    // IMAP SEARCH against the live mailbox, for mail the sync hasn't brought down and so
    // isn't in the local mirror at all. A service without it finds nothing.

    /// <summary>Cooperatively-cancellable portal search; pass <see cref="CancellationToken.None"/> for non-cancellable callers.</summary>
    Task<List<EmailMessage>> SearchServerAsync(string text, CancellationToken cancellationToken)
        => Task.FromResult(new List<EmailMessage>());

    /// <summary>
    /// Sets a message's Answered flag (\Answered) on the IMAP server. Best-effort; a service
    /// without it does nothing.
    /// </summary>
    Task MarkAsAnsweredAsync(string folderPath, uint uid)
        => Task.CompletedTask;
}
