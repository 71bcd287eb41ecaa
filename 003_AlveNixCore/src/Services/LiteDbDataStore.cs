/*
 * Keeps mail rows, bodies, folders, contacts and filing-queue items in one password-protected
 * LiteDB file, and serves them through async methods that run their synchronous LiteDB work on the
 * thread pool. Nothing is opened in the constructor: every collection property goes through Open,
 * which resolves the key, opens or encrypts the file, ensures indexes and only then publishes _db.
 * Rows and bodies share the message id, so list, count and summary methods read rows alone while
 * WithBodies and WithBody attach bodies on demand. Read-modify-write sequences and writes spanning
 * collections hold _writeGate so merges and status transitions see no interleaved writer.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using AlveNix.Core.AppData;
using AlveNix.Core.Helper;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Records;
using AlveNix.Core.Security;
using AlveNix.Core.enums;
using LiteDB;
using LiteDB.Engine;

namespace AlveNix.Core.Services;

/// <summary>
/// The local mail store: one LiteDB file holding message rows, bodies, folders, contacts and the
/// filing queue, encrypted as a whole (AES) with the device's cache key.
///
/// The key comes from <see cref="ICacheKeyStore"/> (the Keychain on the Mac). A host that supplies
/// none keeps the key beside the database, wrapped by <see cref="SecureCredentialHelper"/> (DPAPI
/// on Windows). A store whose key is gone is never opened with a fresh key: it is moved aside and
/// a new, empty store is started, so the mail is fetched again from the server.
///
/// Message rows carry no body; bodies live in their own collection keyed by the message id, so a
/// page of the message list never reads a body.
/// </summary>
public class LiteDbDataStore : IDataStore, IDisposable
{
    /// <summary>
    /// Collection names as stored in the file; renaming one leaves the data already written under
    /// the old name out of reach.
    /// </summary>
    private const string EmailsName = "emails";
    private const string BodiesName = "bodies";
    private const string FoldersName = "folders";
    private const string ContactsName = "contacts";
    private const string FilingQueueName = "filing_queue";

    /// <summary>Marks a store whose key could not be kept: nobody can open it after this run.</summary>
    private const string EphemeralMarkerSuffix = ".ephemeral";

    /// <summary>
    /// Only logs store events; no message content passes through it here.
    /// </summary>
    private readonly ILoggerService _logger;
    /// <summary>
    /// When null, the key is kept in a file beside the database instead (see LoadKey and SaveKey).
    /// </summary>
    private readonly ICacheKeyStore? _cacheKeys;
    private readonly string _databasePath;
    private readonly BsonMapper _mapper;
    /// <summary>
    /// Guards opening and disposal only, so Open and Dispose never run at the same time; ordinary
    /// writes use _writeGate instead.
    /// </summary>
    private readonly object _openGate = new();
    // Serialises read-modify-write sequences (status transitions, merges) across threads.
    private readonly object _writeGate = new();
    /// <summary>
    /// Null until Open has fully prepared a database, and again after Dispose, which makes the next
    /// collection access reopen the file.
    /// </summary>
    private LiteDatabase? _db;
    /// <summary>
    /// Remembered only after a successful open, so OptimizeDatabase can rebuild with the same
    /// password.
    /// </summary>
    private string? _key;

    /// <summary>
    /// A null or empty path falls back to mail-cache.db in the app's folder under
    /// LocalApplicationData; no file or key is touched until the first Open.
    /// </summary>
    public LiteDbDataStore(ILoggerService logger, ICacheKeyStore? cacheKeys = null, string? databasePath = null)
    {
        _logger = logger;
        _cacheKeys = cacheKeys;
        _databasePath = string.IsNullOrEmpty(databasePath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppBranding.LocalFolderName, "mail-cache.db")
            : databasePath;

        // The mapper is shared by every LiteDatabase opened in OpenWithKey, so the rules below
        // apply to all collections.
        _mapper = new BsonMapper
        {
            // Stored text comes back exactly as it was written: "" stays "", spaces stay.
            EmptyStringToNull = false,
            TrimWhitespace = false,
        };
        // Auto-id is off, so a row must carry its id before it is written; Prepare generates a
        // missing one. Body is left out of the row and stored in the bodies collection.
        _mapper.Entity<EmailMessage>()
            .Id(x => x.Id, false)
            .Ignore(x => x.Body);
        // Attachment content is fetched from the server when it is opened, never kept in a row.
        _mapper.Entity<AttachmentInfo>()
            .Ignore(x => x.Content);
        // Contacts are keyed by address; UpsertContactAsync trims and lower-cases it first, so the
        // same address in different case maps to one row.
        _mapper.Entity<Contact>()
            .Id(x => x.EmailAddress, false);
        // Queue items also bring their own id; FilingQueue.Upsert replaces the row with that id.
        _mapper.Entity<FilingQueueItem>()
            .Id(x => x.Id, false);
    }

    /// <summary>The file this store opens. The key is deliberately not part of it.</summary>
    public string ConnectionString => $"Filename={_databasePath}";

    /// <summary>
    /// A body stored under the same id as its message row, so Bodies.FindById(email.Id) pairs them
    /// without an index.
    /// </summary>
    private sealed class BodyRow
    {
        /// <summary>
        /// BodyMatches finds an account's bodies by an id prefix of the account id and an
        /// underscore, so this id must keep the message id's form.
        /// </summary>
        [BsonId]
        public string Id { get; set; } = string.Empty;
        public string Html { get; set; } = string.Empty;
        /// <summary>The body as plain text, for searching.</summary>
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// One stored folder; the tree shape is kept only through ParentPath.
    /// </summary>
    private sealed class FolderRow
    {
        /// <summary>
        /// Set by SaveFoldersAsync to the account id, a newline and the path, so equal paths in two
        /// accounts stay separate rows.
        /// </summary>
        [BsonId]
        public string Id { get; set; } = string.Empty;
        public string AccountId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public string? ParentPath { get; set; }
    }

    // ───────────────────────────── opening ─────────────────────────────

    public Task InitializeAsync() => Task.Run(() => { Open(); });

    /// <summary>
    /// Double-checked: the unlocked test lets every later call return at once, and the second test
    /// inside the lock stops two first callers from both opening the file.
    /// </summary>
    private LiteDatabase Open()
    {
        if (_db != null) return _db;
        lock (_openGate)
        {
            if (_db != null) return _db;

            // The folder must exist before ResolveKey can write the key file or the marker, and
            // before LiteDB creates the database there.
            Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
            // ResolveKey may delete or move the old files, so it has to run before anything opens
            // the database.
            var key = ResolveKey();
            var db = OpenWithKey(key);
            // Set only after OpenWithKey succeeded, so a failed open leaves no key behind for
            // OptimizeDatabase.
            _key = key;
            // Dates are stored and read back as UTC (Kind Utc), as the sync writes them.
            if (!db.UtcDate) db.UtcDate = true;

            // These indexes back the Find predicates below on account, folder, message id, send
            // status and deleted flag; EnsureIndex does nothing when the index already exists, so
            // repeating it on each open is cheap.
            var emails = db.GetCollection<EmailMessage>(EmailsName);
            emails.EnsureIndex(x => x.AccountId);
            emails.EnsureIndex(x => x.FolderPath);
            emails.EnsureIndex(x => x.MessageId);
            emails.EnsureIndex(x => x.Status);
            emails.EnsureIndex(x => x.IsDeleted);
            db.GetCollection<FolderRow>(FoldersName).EnsureIndex(x => x.AccountId);
            db.GetCollection<FilingQueueItem>(FilingQueueName).EnsureIndex(x => x.Status);

            // Published last, so a thread on the unlocked fast path never sees a database without
            // its indexes or UTC setting.
            _db = db;
            _logger.LogInformation("[Store] mail store opened.");
            return db;
        }
    }

    /// <summary>
    /// The cache key, making one only when no store exists that needed the old one. A store left
    /// without its key is moved aside first.
    /// </summary>
    private string ResolveKey()
    {
        // The marker only needs to exist; its content is empty.
        var marker = _databasePath + EphemeralMarkerSuffix;
        if (File.Exists(marker))
        {
            // The last run could not keep its key, so its store can never be read again.
            DeleteStoreFiles();
            File.Delete(marker);
        }

        // A stored key wins even when the database file is gone; OpenWithKey then creates a new
        // file with it.
        var stored = LoadKey();
        if (!string.IsNullOrEmpty(stored))
            return stored;

        // A file with no key to open it: moved aside instead of being opened with a fresh key,
        // which would only fail.
        if (File.Exists(_databasePath))
        {
            _logger.LogWarning("[Store] the key of the mail store is not available; the store is set aside and mail is fetched again.");
            SetStoreAside();
        }

        // 32 random bytes become a 44-character Base64 string, used as the LiteDB password.
        var fresh = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // When the key cannot be saved, the store still opens with it for this run, and the marker
        // makes the next run delete it before starting over.
        if (!SaveKey(fresh))
        {
            _logger.LogWarning("[Store] the cache key could not be kept on this device; the mail store lasts for this session only.");
            File.WriteAllText(marker, string.Empty);
        }
        return fresh;
    }

    private string KeyFilePath => _databasePath + ".key";

    /// <summary>
    /// With a key store present, the key file is never consulted, even if one exists.
    /// </summary>
    private string? LoadKey()
    {
        if (_cacheKeys != null)
            return _cacheKeys.Load();

        if (!File.Exists(KeyFilePath)) return null;
        // Surrounding whitespace in the file is trimmed before the text is unwrapped.
        return SecureCredentialHelper.DecryptPassword(File.ReadAllText(KeyFilePath).Trim());
    }

    /// <summary>
    /// Returns false only when the key could not be kept; other I/O failures escape to Open's
    /// caller.
    /// </summary>
    private bool SaveKey(string key)
    {
        if (_cacheKeys != null)
            return _cacheKeys.Save(key);

        try
        {
            File.WriteAllText(KeyFilePath, SecureCredentialHelper.EncryptPassword(key));
            return true;
        }
        catch (InvalidOperationException)
        {
            // No protector on this device (RequireProtector): the key is not written in the clear.
            return false;
        }
    }

    /// <summary>
    /// A null password opens the file unencrypted. Direct mode keeps one engine holding the file
    /// for the life of the LiteDatabase, which is why every failed or replaced instance below is
    /// disposed before the next open.
    /// </summary>
    private ConnectionString Connection(string? password) => new()
    {
        Filename = _databasePath,
        Password = password,
        Connection = ConnectionType.Direct,
    };

    /// <summary>
    /// Tries up to three opens: with the key; failing that on an existing file, without a password
    /// followed by an in-place encrypt; failing that, sets the file aside and creates a new one. A
    /// LiteException on a file that did not exist is not caught and reaches Open's caller.
    /// </summary>
    private LiteDatabase OpenWithKey(string key)
    {
        var existed = File.Exists(_databasePath);
        try
        {
            return Probe(new LiteDatabase(Connection(key), _mapper));
        }
        catch (LiteException) when (existed)
        {
            // Either a store from before encryption, or one written with another key.
        }

        try
        {
            // The using block closes the plain instance after Rebuild, so the file is free for the
            // keyed open that follows.
            using (var plain = Probe(new LiteDatabase(Connection(null), _mapper)))
            {
                // An unencrypted store from an older version: encrypted in place.
                plain.Rebuild(new RebuildOptions { Password = key });
            }
            _logger.LogInformation("[Store] the mail store was encrypted with the cache key.");
            // A LiteException here, for instance if the encrypted reopen fails, lands in the catch
            // below and the store is set aside.
            return Probe(new LiteDatabase(Connection(key), _mapper));
        }
        catch (LiteException)
        {
            _logger.LogWarning("[Store] the mail store could not be opened with this device's key; it is set aside and mail is fetched again.");
            SetStoreAside();
            // After SetStoreAside the path is empty, so this open creates a fresh store encrypted
            // with the key.
            return Probe(new LiteDatabase(Connection(key), _mapper));
        }
    }

    /// <summary>Touches the file so a wrong key fails here and not at the first query.</summary>
    private static LiteDatabase Probe(LiteDatabase db)
    {
        try
        {
            // Listing collection names reads the file, so a wrong password throws inside this try.
            _ = db.GetCollectionNames().ToList();
            return db;
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The first path returned is the database file itself; the second is derived from it below.
    /// </summary>
    private IEnumerable<string> StoreFiles()
    {
        yield return _databasePath;
        // For mail-cache.db the log is mail-cache-log.db in the same folder.
        var dir = Path.GetDirectoryName(_databasePath)!;
        var name = Path.GetFileNameWithoutExtension(_databasePath);
        var ext = Path.GetExtension(_databasePath);
        // LiteDB keeps its write-ahead log beside the file.
        yield return Path.Combine(dir, name + "-log" + ext);
    }

    /// <summary>
    /// Each existing store file gets ".unreadable-" and a 14-digit UTC time appended, keeping its
    /// content for inspection.
    /// </summary>
    private void SetStoreAside()
    {
        var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        // overwrite lets a second set-aside within the same second replace the earlier copy
        // instead of throwing.
        foreach (var file in StoreFiles().Where(File.Exists))
            File.Move(file, file + ".unreadable-" + stamp, overwrite: true);
    }

    /// <summary>
    /// Deletes only; used when the previous run's key was never saved, so nothing could read those
    /// files again.
    /// </summary>
    private void DeleteStoreFiles()
    {
        foreach (var file in StoreFiles().Where(File.Exists))
            File.Delete(file);
    }

    /// <summary>
    /// Holds _openGate so a concurrent Open cannot publish a database that is then disposed here.
    /// </summary>
    public void Dispose()
    {
        lock (_openGate)
        {
            _db?.Dispose();
            _db = null;
        }
    }

    // ───────────────────────────── helpers ─────────────────────────────

    private ILiteCollection<EmailMessage> Emails => Open().GetCollection<EmailMessage>(EmailsName);
    /// <summary>
    /// Each property calls Open, so the first access from any method opens the store lazily and
    /// every access after Dispose reopens it.
    /// </summary>
    private ILiteCollection<BodyRow> Bodies => Open().GetCollection<BodyRow>(BodiesName);
    private ILiteCollection<FolderRow> Folders => Open().GetCollection<FolderRow>(FoldersName);
    private ILiteCollection<Contact> Contacts => Open().GetCollection<Contact>(ContactsName);
    private ILiteCollection<FilingQueueItem> FilingQueue => Open().GetCollection<FilingQueueItem>(FilingQueueName);

    /// <summary>
    /// Every public method hands its synchronous LiteDB work to the thread pool through these.
    /// </summary>
    private static Task<T> Run<T>(Func<T> work) => Task.Run(work);
    private static Task Run(Action work) => Task.Run(work);

    /// <summary>
    /// A null or empty value never matches; an empty term matches any non-empty value, since
    /// Contains("") is true.
    /// </summary>
    private static bool Has(string? value, string term) =>
        !string.IsNullOrEmpty(value) && value.Contains(term, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For the unified inbox account id, both folderPath and accountId are ignored and rows of
    /// every account with the unified folder path are returned. Deleted rows are included; callers
    /// filter them.
    /// </summary>
    private List<EmailMessage> InFolder(string folderPath, string accountId) =>
        UnifiedInbox.Is(accountId)
            ? Emails.Find(x => x.FolderPath == UnifiedInbox.FolderPath).ToList()
            : Emails.Find(x => x.AccountId == accountId && x.FolderPath == folderPath).ToList();

    /// <summary>Puts each stored body back on its message.</summary>
    private List<EmailMessage> WithBodies(List<EmailMessage> emails)
    {
        var bodies = Bodies;
        foreach (var email in emails)
        {
            var row = bodies.FindById(email.Id);
            if (row != null) email.Body = row.Html;
        }
        return emails;
    }

    private EmailMessage? WithBody(EmailMessage? email)
    {
        if (email == null) return null;
        var row = Bodies.FindById(email.Id);
        if (row != null) email.Body = row.Html;
        return email;
    }

    /// <summary>
    /// Text holds plain text for HTML bodies and the body unchanged otherwise, so searches never
    /// match inside markup.
    /// </summary>
    private static BodyRow BodyRowFor(string id, string html) => new()
    {
        Id = id,
        Html = html,
        Text = HtmlTextHelper.LooksLikeHtml(html) ? HtmlTextHelper.HtmlToPlainText(html) : html,
    };

    /// <summary>The first 200 characters of the body's text, on one line.</summary>
    private static string PreviewOf(string html)
    {
        var text = HtmlTextHelper.LooksLikeHtml(html) ? HtmlTextHelper.HtmlToPlainText(html) : html;
        var flat = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return flat.Length > 200 ? flat[..200] : flat;
    }

    /// <summary>
    /// Must run before a row is written, because auto-id is off and rows are found by account.
    /// </summary>
    private static void Prepare(EmailMessage email, string accountId)
    {
        if (string.IsNullOrEmpty(email.AccountId)) email.AccountId = accountId;
        if (string.IsNullOrEmpty(email.Id)) email.GenerateId();
    }

    /// <summary>
    /// Copies row fields only, so summaries never need a body read.
    /// </summary>
    private static EmailSummary ToSummary(EmailMessage e) => new()
    {
        Id = e.Id,
        Uid = e.Uid,
        AccountId = e.AccountId,
        FolderPath = e.FolderPath,
        From = e.From,
        To = e.To,
        Subject = e.Subject,
        Preview = e.Preview,
        ReceivedDate = e.ReceivedDate,
        HasAttachments = e.HasAttachments,
        IsDeleted = e.IsDeleted,
        IsLikelyMeeting = e.IsLikelyMeeting,
        HasDeadline = e.HasDeadline,
        DeadlineKind = e.DeadlineKind,
        DeadlineDueUtc = e.DeadlineDueUtc,
        IsRead = e.IsRead,
        IsHighPriority = e.IsHighPriority,
        Category = e.Category,
    };

    // ───────────────────────────── messages ─────────────────────────────

    public Task<List<EmailMessage>> GetEmailsAsync(string folderPath, string accountId) =>
        Run(() => WithBodies(InFolder(folderPath, accountId)
            .Where(e => !e.IsDeleted)
            .OrderByDescending(e => e.ReceivedDate)
            .ToList()));

    /// <summary>Writes the messages as given, replacing any stored row with the same id.</summary>
    public Task SaveEmailsAsync(IEnumerable<EmailMessage> emails, string accountId) =>
        Run(() =>
        {
            // Materialised once so Prepare and the writes below see the same objects.
            var list = emails.ToList();
            foreach (var email in list) Prepare(email, accountId);
            lock (_writeGate)
            {
                // Replaces stored rows whole: local state on the stored row is lost, unlike
                // UpsertEmailsAsync.
                Emails.Upsert(list);
                // Only non-empty bodies are written, so a message saved without a body leaves any
                // stored body in place.
                var bodies = list.Where(e => !string.IsNullOrEmpty(e.Body)).Select(e => BodyRowFor(e.Id, e.Body)).ToList();
                if (bodies.Count > 0) Bodies.Upsert(bodies);
            }
        });

    /// <summary>
    /// Writes what a sync fetched while keeping what the stored row has already earned: category,
    /// deadlines, filing state, a downloaded body and its attachments, a pending delete, the send
    /// state of a local row.
    /// </summary>
    public Task UpsertEmailsAsync(IEnumerable<EmailMessage> emails, string accountId) =>
        Run(() =>
        {
            var list = emails.ToList();
            if (list.Count == 0) return;
            lock (_writeGate)
            {
                var col = Emails;
                foreach (var email in list)
                {
                    Prepare(email, accountId);
                    // A message with no stored row is written as it arrived.
                    var existing = col.FindById(email.Id);
                    if (existing == null) continue;

                    email.KeepLocalStateFrom(existing);
                    // Once a body is downloaded it stays marked, even if the sync reports
                    // otherwise.
                    email.IsBodyDownloaded |= existing.IsBodyDownloaded;
                    // An empty attachment list from the sync does not erase attachments already
                    // recorded.
                    if (email.Attachments.Count == 0 && existing.Attachments.Count > 0)
                        email.Attachments = existing.Attachments;
                    // A preview made locally survives a sync that brought none.
                    if (string.IsNullOrEmpty(email.Preview)) email.Preview = existing.Preview;
                    // A pending local delete stays until something clears IsDeleted explicitly.
                    email.IsDeleted |= existing.IsDeleted;
                    // A Draft status on the incoming message gives way to the stored one; for
                    // example a stored Outbox row stays Outbox.
                    if (email.Status == SendStatus.Draft) email.Status = existing.Status;
                    // The retry count never goes down through a sync: incoming 0 and stored 3 keep
                    // 3.
                    email.RetryCount = Math.Max(email.RetryCount, existing.RetryCount);
                    email.ScheduledAt ??= existing.ScheduledAt;
                }
                // Rows without a stored counterpart are inserted here too.
                col.Upsert(list);
                var bodies = list.Where(e => !string.IsNullOrEmpty(e.Body)).Select(e => BodyRowFor(e.Id, e.Body)).ToList();
                if (bodies.Count > 0) Bodies.Upsert(bodies);
            }
        });

    /// <summary>
    /// Without unreadOnly, every non-deleted row of the folder counts.
    /// </summary>
    public Task<int> GetEmailCountAsync(string folderPath, string accountId, bool unreadOnly = false) =>
        Run(() => InFolder(folderPath, accountId).Count(e => !e.IsDeleted && (!unreadOnly || !e.IsRead)));

    public Task<int> GetUnreadEmailCountAsync(string folderPath, string accountId) =>
        GetEmailCountAsync(folderPath, accountId, unreadOnly: true);

    /// <summary>
    /// Groups by the stored folder path; folders with no unread mail have no entry.
    /// </summary>
    public Task<Dictionary<string, int>> GetUnreadCountsByFolderAsync(string accountId) =>
        Run(() => Emails.Find(x => x.AccountId == accountId && x.IsRead == false && x.IsDeleted == false)
            .GroupBy(e => e.FolderPath)
            .ToDictionary(g => g.Key, g => g.Count()));

    /// <summary>
    /// Deleted rows are included and UIDs come back ascending.
    /// </summary>
    public Task<List<uint>> GetEmailUidsAsync(string folderPath, string accountId) =>
        Run(() => InFolder(folderPath, accountId).Select(e => e.Uid).OrderBy(u => u).ToList());

    /// <summary>
    /// An empty string stands for no stored body.
    /// </summary>
    public Task<string> GetEmailBodyAsync(string accountId, string folderPath, uint uid) =>
        Run(() => Bodies.FindById(EmailMessage.BuildId(accountId, folderPath, uid))?.Html ?? string.Empty);

    public Task UpdateEmailBodyAsync(string accountId, string folderPath, uint uid, string htmlBody, List<AttachmentInfo> attachments) =>
        Run(() =>
        {
            // Rebuilds the message id from its parts, so this needs the same account, folder and
            // UID the row was saved with.
            var id = EmailMessage.BuildId(accountId, folderPath, uid);
            lock (_writeGate)
            {
                // The body is written even when no message row exists for the id.
                Bodies.Upsert(BodyRowFor(id, htmlBody ?? string.Empty));
                var row = Emails.FindById(id);
                if (row == null) return;
                row.IsBodyDownloaded = true;
                // A null list becomes an empty one, which sets HasAttachments to false below.
                row.Attachments = new System.Collections.ObjectModel.ObservableCollection<AttachmentInfo>(attachments ?? new List<AttachmentInfo>());
                // Inline parts such as embedded images do not count as attachments.
                row.HasAttachments = row.Attachments.Any(a => !a.IsInline);
                // An existing preview is kept; one is derived from the body only when blank.
                if (string.IsNullOrWhiteSpace(row.Preview) && !string.IsNullOrEmpty(htmlBody))
                    row.Preview = PreviewOf(htmlBody);
                Emails.Update(row);
            }
        });

    /// <summary>
    /// Newest first, so a take of 20 fetches bodies for the 20 most recent messages lacking one; a
    /// take of zero or less yields nothing.
    /// </summary>
    public Task<List<uint>> GetUidsWithoutBodyAsync(string accountId, string folderPath, int take) =>
        Run(() => Emails.Find(x => x.AccountId == accountId && x.FolderPath == folderPath && x.IsBodyDownloaded == false)
            .Where(e => !e.IsDeleted)
            .OrderByDescending(e => e.ReceivedDate)
            .Take(take)
            .Select(e => e.Uid)
            .ToList());

    public Task DeleteEmailsByIdAsync(IEnumerable<string> emailIds) =>
        Run(() =>
        {
            // Empty ids are skipped and duplicates removed; ids with no row make Delete a no-op.
            var ids = emailIds.Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            lock (_writeGate)
            {
                foreach (var id in ids)
                {
                    Emails.Delete(id);
                    // The body goes with its row so no orphaned body stays searchable.
                    Bodies.Delete(id);
                }
            }
        });

    /// <summary>
    /// An empty search returns every sender of the account; duplicates differing only in case keep
    /// the first spelling met.
    /// </summary>
    public Task<List<string>> GetUniqueSendersAsync(string search, string accountId) =>
        Run(() => Emails.Find(x => x.AccountId == accountId)
            .Where(e => !e.IsDeleted && (string.IsNullOrEmpty(search) || Has(e.From, search)))
            .Select(e => e.From)
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList());

    /// <summary>Every message of the account whose sender, recipients, subject, preview or body holds the text.</summary>
    public Task<List<EmailMessage>> SearchEmailsAsync(string search, string accountId) =>
        Run(() =>
        {
            // A blank search returns nothing rather than every message; the term is trimmed before
            // matching.
            if (string.IsNullOrWhiteSpace(search)) return new List<EmailMessage>();
            var term = search.Trim();
            var rows = Emails.Find(x => x.AccountId == accountId).Where(e => !e.IsDeleted).ToList();
            // Body matches are gathered once as a set, so the filter below costs one lookup per
            // row.
            var bodyHits = BodyMatches(accountId, term);
            return WithBodies(rows
                .Where(e => Has(e.Subject, term) || Has(e.From, term) || Has(e.To, term) || Has(e.Cc, term)
                            || Has(e.Preview, term) || bodyHits.Contains(e.Id))
                .OrderByDescending(e => e.ReceivedDate)
                .ToList());
        });

    /// <summary>Ids of the account's messages whose stored body text holds the term.</summary>
    private HashSet<string> BodyMatches(string accountId, string term)
    {
        // Every body id of the account begins with this prefix; only ids that also belong to the
        // account's non-deleted rows affect the result.
        var prefix = accountId + "_";
        return Bodies.Find(Query.StartsWith("_id", prefix))
            .Where(b => Has(b.Text, term))
            .Select(b => b.Id)
            .ToHashSet(StringComparer.Ordinal);
    }

    public Task<List<EmailMessage>> SearchEmailsAdvancedAsync(SearchFilter filter, string accountId) =>
        Run(() =>
        {
            // SearchService.Meets applies the filter's other criteria first; the text tests below
            // then run only on what is left.
            var list = Emails.Find(x => x.AccountId == accountId).Where(e => !e.IsDeleted && SearchService.Meets(e, filter)).ToList();
            if (!string.IsNullOrWhiteSpace(filter.GeneralText) || !string.IsNullOrWhiteSpace(filter.ExcludedText))
            {
                // The body is looked at only for the messages the other criteria left.
                var bodies = Bodies;
                // Reads the body each time it is called, so one message may be read once per word.
                string TextOf(EmailMessage e) => bodies.FindById(e.Id)?.Text ?? string.Empty;
                bool Mentions(EmailMessage e, string t) =>
                    Has(e.Subject, t) || Has(e.From, t) || Has(e.To, t) || Has(e.Cc, t) || Has(e.Preview, t) || Has(TextOf(e), t);

                if (!string.IsNullOrWhiteSpace(filter.GeneralText))
                {
                    // All general words must appear, each in any field: "invoice march" keeps a
                    // message with "invoice" in the subject and "march" in the body.
                    var words = filter.GeneralText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    list = list.Where(e => words.All(w => Mentions(e, w))).ToList();
                }
                if (!string.IsNullOrWhiteSpace(filter.ExcludedText))
                {
                    // A single excluded word found in any field drops the message.
                    var words = filter.ExcludedText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    list = list.Where(e => !words.Any(w => Mentions(e, w))).ToList();
                }
            }
            return WithBodies(list.OrderByDescending(e => e.ReceivedDate).ToList());
        });

    /// <summary>
    /// Full messages with bodies; the summary variant below skips the body reads.
    /// </summary>
    public Task<List<EmailMessage>> GetEmailsFromContactAsync(string contactName, string accountId) =>
        Run(() => WithBodies(FromContact(contactName, accountId)));

    public Task<List<EmailSummary>> GetEmailSummariesFromContactAsync(string contactName, string accountId) =>
        Run(() => FromContact(contactName, accountId).Select(ToSummary).ToList());

    private List<EmailMessage> FromContact(string contactName, string accountId)
    {
        // A blank name returns nothing rather than every message.
        if (string.IsNullOrWhiteSpace(contactName)) return new List<EmailMessage>();
        // Matches anywhere in the From text, so a short name can match several senders.
        var who = contactName.Trim();
        return Emails.Find(x => x.AccountId == accountId)
            .Where(e => !e.IsDeleted && Has(e.From, who))
            .OrderByDescending(e => e.ReceivedDate)
            .ToList();
    }

    public Task DeleteAccountDataAsync(string accountId) =>
        Run(() =>
        {
            lock (_writeGate)
            {
                // Body rows carry no account field, so their ids are collected before the rows
                // that hold them are deleted.
                var ids = Emails.Find(x => x.AccountId == accountId).Select(e => e.Id).ToList();
                foreach (var id in ids) Bodies.Delete(id);
                Emails.DeleteMany(x => x.AccountId == accountId);
                Folders.DeleteMany(x => x.AccountId == accountId);
                Contacts.DeleteMany(x => x.AccountId == accountId);
                // Contacts and queue items stored with another or an empty account id are kept.
                FilingQueue.DeleteMany(x => x.AccountId == accountId);
            }
            _logger.LogInformation("[Store] local data of a removed account deleted.");
        });

    // ───────────────────────────── outbox ─────────────────────────────

    public Task<List<EmailMessage>> GetPendingOutboxEmailsAsync(DateTime olderThan) =>
        Run(() =>
        {
            // Stored dates are UTC; a Local cutoff is converted, while Utc and Unspecified values
            // are used as they are.
            var cutoff = olderThan.Kind == DateTimeKind.Local ? olderThan.ToUniversalTime() : olderThan;
            // Outbox and Sending rows, oldest first, so the earliest queued message goes out
            // first.
            return WithBodies(Emails.Find(x => x.Status == SendStatus.Outbox || x.Status == SendStatus.Sending)
                .Where(e => !e.IsDeleted && e.ReceivedDate < cutoff)
                .OrderBy(e => e.ReceivedDate)
                .ToList());
        });

    /// <summary>
    /// Copies only the send-state fields onto the stored row; other changes on the passed object
    /// are not saved. A missing row is ignored.
    /// </summary>
    public Task UpdateEmailStatusAsync(EmailMessage email) =>
        Run(() =>
        {
            lock (_writeGate)
            {
                var row = Emails.FindById(email.Id);
                if (row == null) return;
                row.Status = email.Status;
                row.RetryCount = email.RetryCount;
                row.ScheduledAt = email.ScheduledAt;
                Emails.Update(row);
            }
        });

    /// <summary>
    /// Copies only sender and recipient fields; a missing row is ignored.
    /// </summary>
    public Task UpdateRecipientsAsync(EmailMessage email) =>
        Run(() =>
        {
            lock (_writeGate)
            {
                var row = Emails.FindById(email.Id);
                if (row == null) return;
                row.From = email.From;
                row.To = email.To;
                row.Cc = email.Cc;
                row.Bcc = email.Bcc;
                Emails.Update(row);
            }
        });

    /// <summary>
    /// Rows left in Sending, for example by a run that stopped mid-send, go back to Outbox across
    /// all accounts; returns how many moved.
    /// </summary>
    public Task<int> RequeueInterruptedSendsAsync() =>
        Run(() =>
        {
            lock (_writeGate)
            {
                var interrupted = Emails.Find(x => x.Status == SendStatus.Sending).ToList();
                foreach (var row in interrupted) row.Status = SendStatus.Outbox;
                if (interrupted.Count > 0) Emails.Update(interrupted);
                return interrupted.Count;
            }
        });

    /// <summary>
    /// A compare-and-set under _writeGate: if two callers both try Outbox to Sending, the first
    /// gets true and the second finds Sending, not Outbox, and gets false.
    /// </summary>
    public Task<bool> TryTransitionStatusAsync(string emailId, SendStatus from, SendStatus to) =>
        Run(() =>
        {
            lock (_writeGate)
            {
                var row = Emails.FindById(emailId);
                if (row == null || row.Status != from) return false;
                row.Status = to;
                return Emails.Update(row);
            }
        });

    /// <summary>
    /// Across all accounts, without bodies.
    /// </summary>
    public Task<List<EmailMessage>> GetSoftDeletedEmailsAsync() =>
        Run(() => Emails.Find(x => x.IsDeleted == true).ToList());

    // ───────────────────────────── lists ─────────────────────────────

    public Task<List<EmailSummary>> GetEmailSummariesAsync(string folderPath, string accountId, int page, int pageSize,
        bool unreadOnly = false, string? sortMode = null) =>
        Run(() =>
        {
            // Rows are filtered in memory after InFolder loads the whole folder.
            var rows = InFolder(folderPath, accountId).Where(e => !e.IsDeleted && (!unreadOnly || !e.IsRead));
            // A null or unknown sort mode falls back to newest first; sender and subject sorts
            // break ties by newest first.
            rows = sortMode switch
            {
                "DateAsc" => rows.OrderBy(e => e.ReceivedDate),
                "SenderAsc" => rows.OrderBy(e => e.From, StringComparer.CurrentCultureIgnoreCase).ThenByDescending(e => e.ReceivedDate),
                "SenderDesc" => rows.OrderByDescending(e => e.From, StringComparer.CurrentCultureIgnoreCase).ThenByDescending(e => e.ReceivedDate),
                "SubjectAsc" => rows.OrderBy(e => e.Subject, StringComparer.CurrentCultureIgnoreCase).ThenByDescending(e => e.ReceivedDate),
                "SubjectDesc" => rows.OrderByDescending(e => e.Subject, StringComparer.CurrentCultureIgnoreCase).ThenByDescending(e => e.ReceivedDate),
                _ => rows.OrderByDescending(e => e.ReceivedDate),
            };
            // Pages count from 1; anything below is the first page.
            var size = Math.Max(pageSize, 1);
            // Page 3 of size 50 skips 100 rows and takes the next 50; a page size below 1 is
            // treated as 1.
            return rows.Skip((Math.Max(page, 1) - 1) * size).Take(size).Select(ToSummary).ToList();
        });

    /// <summary>
    /// An empty id gives null without touching the database.
    /// </summary>
    public Task<EmailMessage?> GetEmailByIdAsync(string id) =>
        Run(() => string.IsNullOrEmpty(id) ? null : WithBody(Emails.FindById(id)));

    public Task<EmailMessage?> GetEmailByMessageIdAsync(string messageId) =>
        Run(() =>
        {
            // " <abc@host> " becomes "abc@host"; a null or blank id gives null.
            var clean = messageId?.Trim().Trim('<', '>').Trim();
            if (string.IsNullOrEmpty(clean)) return null;
            // Stored ids may be kept with or without angle brackets, so both forms are tried, bare
            // first.
            var hit = Emails.FindOne(x => x.MessageId == clean)
                      ?? Emails.FindOne(x => x.MessageId == "<" + clean + ">");
            return WithBody(hit);
        });

    /// <summary>
    /// Rows already in the wanted state are skipped so they are not rewritten; unknown ids are
    /// ignored.
    /// </summary>
    public Task UpdateReadStatusAsync(IEnumerable<string> ids, bool isRead) =>
        Run(() =>
        {
            lock (_writeGate)
            {
                foreach (var id in ids.Distinct())
                {
                    var row = Emails.FindById(id);
                    if (row == null || row.IsRead == isRead) continue;
                    row.IsRead = isRead;
                    Emails.Update(row);
                }
            }
        });

    /// <summary>
    /// Sets or clears the soft-delete flag; unchanged and unknown rows are skipped.
    /// </summary>
    public Task UpdateDeletedStatusAsync(IEnumerable<string> ids, bool isDeleted) =>
        Run(() =>
        {
            lock (_writeGate)
            {
                foreach (var id in ids.Distinct())
                {
                    var row = Emails.FindById(id);
                    if (row == null || row.IsDeleted == isDeleted) continue;
                    row.IsDeleted = isDeleted;
                    Emails.Update(row);
                }
            }
        });

    /// <summary>
    /// Removes rows and their bodies for the given UIDs of one folder; an empty list returns before
    /// locking.
    /// </summary>
    public Task DeleteEmailsByUidAsync(string folderPath, List<uint> uids, string accountId) =>
        Run(() =>
        {
            var wanted = uids.ToHashSet();
            if (wanted.Count == 0) return;
            lock (_writeGate)
            {
                foreach (var row in InFolder(folderPath, accountId).Where(e => wanted.Contains(e.Uid)))
                {
                    Emails.Delete(row.Id);
                    Bodies.Delete(row.Id);
                }
            }
        });

    /// <summary>
    /// When two rows share a UID, the one met later wins.
    /// </summary>
    public Task<Dictionary<uint, bool>> GetUidReadMapAsync(string folderPath, string accountId) =>
        Run(() =>
        {
            var map = new Dictionary<uint, bool>();
            foreach (var row in InFolder(folderPath, accountId)) map[row.Uid] = row.IsRead;
            return map;
        });

    /// <summary>
    /// Returns how many rows actually changed, which can be fewer than the UIDs given.
    /// </summary>
    public Task<int> UpdateReadStatusByUidAsync(string folderPath, string accountId, IEnumerable<uint> uids, bool isRead) =>
        Run(() =>
        {
            var wanted = uids.ToHashSet();
            if (wanted.Count == 0) return 0;
            lock (_writeGate)
            {
                var changed = InFolder(folderPath, accountId).Where(e => wanted.Contains(e.Uid) && e.IsRead != isRead).ToList();
                foreach (var row in changed) row.IsRead = isRead;
                if (changed.Count > 0) Emails.Update(changed);
                return changed.Count;
            }
        });

    /// <summary>
    /// The count includes soft-deleted rows, since InFolder does not filter them.
    /// </summary>
    public Task<int> DeleteAllEmailsInFolderAsync(string folderPath, string accountId) =>
        Run(() =>
        {
            lock (_writeGate)
            {
                var ids = InFolder(folderPath, accountId).Select(e => e.Id).ToList();
                foreach (var id in ids)
                {
                    Emails.Delete(id);
                    Bodies.Delete(id);
                }
                return ids.Count;
            }
        });

    // ───────────────────────────── folders ─────────────────────────────

    public Task<List<Folder>> GetFoldersAsync(string accountId) =>
        Run(() => Folders.Find(x => x.AccountId == accountId)
            .OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .Select(f => new Folder
            {
                AccountId = f.AccountId,
                Name = f.Name,
                Path = f.Path,
                ParentPath = f.ParentPath,
            })
            .ToList());

    /// <summary>Replaces the account's stored folder list with the given one.</summary>
    public Task SaveFoldersAsync(IEnumerable<Folder> folders, string accountId) =>
        Run(() =>
        {
            // The folder tree is flattened, rows with an empty path are dropped, and for a path
            // given twice the first is kept; an empty name falls back to the path.
            var rows = Flatten(folders)
                .Where(f => !string.IsNullOrEmpty(f.Path))
                .GroupBy(f => f.Path, StringComparer.Ordinal)
                .Select(g => g.First())
                .Select(f => new FolderRow
                {
                    Id = accountId + "\n" + f.Path,
                    AccountId = accountId,
                    Name = string.IsNullOrEmpty(f.Name) ? f.Path : f.Name,
                    Path = f.Path,
                    ParentPath = f.ParentPath,
                })
                .ToList();
            // Delete then insert under one lock: folders missing from the new list disappear, and
            // an empty list clears the account's folders.
            lock (_writeGate)
            {
                Folders.DeleteMany(x => x.AccountId == accountId);
                if (rows.Count > 0) Folders.Insert(rows);
            }
        });

    /// <summary>
    /// Depth-first, each parent before its children: Inbox, Inbox/A, Inbox/A/B, then Sent.
    /// </summary>
    private static IEnumerable<Folder> Flatten(IEnumerable<Folder> folders)
    {
        foreach (var f in folders)
        {
            yield return f;
            if (f.Children is { Count: > 0 })
                foreach (var child in Flatten(f.Children))
                    yield return child;
        }
    }

    // ───────────────────────────── contacts ─────────────────────────────

    /// <summary>
    /// Remembers a person. A send (<paramref name="sentTo"/>) counts towards the ranking; a
    /// person only seen in received mail is added once and keeps its count.
    /// </summary>
    public Task UpsertContactAsync(Contact contact, bool sentTo = false) =>
        Run(() =>
        {
            // Trimmed and lower-cased so " Bob@Host " and "bob@host" are one contact; a missing
            // address is ignored.
            var address = contact.EmailAddress?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(address)) return;
            lock (_writeGate)
            {
                var col = Contacts;
                var existing = col.FindById(address);
                if (existing == null)
                {
                    // A new contact from a send starts with a count of at least 1; a missing
                    // LastSeenUtc becomes now.
                    col.Insert(new Contact
                    {
                        EmailAddress = address,
                        Name = contact.Name ?? string.Empty,
                        UseCount = sentTo ? Math.Max(contact.UseCount, 1) : contact.UseCount,
                        LastSeenUtc = contact.LastSeenUtc == default ? DateTime.UtcNow : contact.LastSeenUtc,
                        AccountId = contact.AccountId ?? string.Empty,
                    });
                    return;
                }

                // A stored name is never overwritten, only filled in when blank.
                if (string.IsNullOrEmpty(existing.Name) && !string.IsNullOrEmpty(contact.Name)) existing.Name = contact.Name;
                if (sentTo)
                {
                    // Each send adds exactly one, whatever count the passed contact carries.
                    existing.UseCount++;
                    existing.LastSeenUtc = DateTime.UtcNow;
                }
                else if (contact.LastSeenUtc > existing.LastSeenUtc)
                {
                    existing.LastSeenUtc = contact.LastSeenUtc;
                }
                if (string.IsNullOrEmpty(existing.AccountId)) existing.AccountId = contact.AccountId ?? string.Empty;
                col.Update(existing);
            }
        });

    /// <summary>
    /// A blank query returns no suggestions. Prefix matches rank first, then use count, then
    /// recency: for "jo", "jo@host" comes before "mojo@host"; at most 10 are returned.
    /// </summary>
    public Task<List<Contact>> GetContactSuggestionsAsync(string query) =>
        Run(() =>
        {
            if (string.IsNullOrWhiteSpace(query)) return new List<Contact>();
            var term = query.Trim();
            return Contacts.FindAll()
                .Where(c => Has(c.EmailAddress, term) || Has(c.Name, term))
                .OrderByDescending(c => c.EmailAddress.StartsWith(term, StringComparison.OrdinalIgnoreCase)
                                        || c.Name.StartsWith(term, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(c => c.UseCount)
                .ThenByDescending(c => c.LastSeenUtc)
                .Take(10)
                .ToList();
        });

    /// <summary>
    /// A blank query lists every contact; a take of zero or less returns all of them.
    /// </summary>
    public Task<List<Contact>> GetContactsAsync(string query, int take) =>
        Run(() =>
        {
            var rows = Contacts.FindAll();
            if (!string.IsNullOrWhiteSpace(query))
            {
                var term = query.Trim();
                rows = rows.Where(c => Has(c.EmailAddress, term) || Has(c.Name, term));
            }
            var ordered = rows.OrderByDescending(c => c.UseCount).ThenByDescending(c => c.LastSeenUtc);
            return (take > 0 ? ordered.Take(take) : ordered).ToList();
        });

    // ───────────────────────────── categories, priority, deadlines ─────────────────────────────

    public Task<List<EmailMessage>> GetUncategorizedEmailsAsync(string accountId) =>
        Run(() => WithBodies(Emails.Find(x => x.AccountId == accountId)
            .Where(e => !e.IsDeleted && string.IsNullOrEmpty(e.Category))
            .OrderByDescending(e => e.ReceivedDate)
            .ToList()));

    /// <summary>
    /// Category and colour are always copied, even when empty; an embedding is copied only when
    /// present, so a missing one never erases a stored one.
    /// </summary>
    public Task UpdateEmailCategoriesAsync(IEnumerable<EmailMessage> emails) =>
        Run(() =>
        {
            lock (_writeGate)
            {
                foreach (var email in emails)
                {
                    var row = Emails.FindById(email.Id);
                    if (row == null) continue;
                    row.Category = email.Category;
                    row.CategoryColor = email.CategoryColor;
                    if (email.Embedding != null) row.Embedding = email.Embedding;
                    if (!string.IsNullOrEmpty(email.EmbeddingJson)) row.EmbeddingJson = email.EmbeddingJson;
                    Emails.Update(row);
                }
            }
        });

    /// <summary>
    /// Every non-deleted row of the account, without bodies.
    /// </summary>
    public Task<List<EmailMessage>> GetAllEmailsForPriorityReclassifyAsync(string accountId) =>
        Run(() => Emails.Find(x => x.AccountId == accountId).Where(e => !e.IsDeleted).ToList());

    /// <summary>
    /// Unchanged and unknown rows are skipped.
    /// </summary>
    public Task UpdateEmailPriorityAsync(IEnumerable<(string Id, bool IsPriority)> updates) =>
        Run(() =>
        {
            lock (_writeGate)
            {
                foreach (var (id, isPriority) in updates)
                {
                    var row = Emails.FindById(id);
                    if (row == null || row.IsHighPriority == isPriority) continue;
                    row.IsHighPriority = isPriority;
                    Emails.Update(row);
                }
            }
        });

    /// <summary>
    /// Copies only the deadline fields; a missing row is ignored.
    /// </summary>
    public Task UpdateDeadlineAsync(EmailMessage email) =>
        Run(() =>
        {
            lock (_writeGate)
            {
                var row = Emails.FindById(email.Id);
                if (row == null) return;
                row.HasDeadline = email.HasDeadline;
                row.DeadlineDueUtc = email.DeadlineDueUtc;
                row.DeadlineAction = email.DeadlineAction;
                row.DeadlineKind = email.DeadlineKind;
                row.DeadlineDismissed = email.DeadlineDismissed;
                row.DeadlineAnalyzedAt = email.DeadlineAnalyzedAt;
                row.DeadlineFromFullBody = email.DeadlineFromFullBody;
                Emails.Update(row);
            }
        });

    // ───────────────────────────── filing ─────────────────────────────

    public Task UpdateFilingStateAsync(EmailMessage email) =>
        Run(() =>
        {
            lock (_writeGate)
            {
                // A missing row is ignored; only the filing fields are copied onto a found one.
                var row = Emails.FindById(email.Id);
                if (row == null) return;
                row.CopyFilingStateFrom(email);
                Emails.Update(row);
            }
        });

    /// <summary>
    /// Replaces the whole item with the same id; nothing is merged.
    /// </summary>
    public Task UpsertFilingQueueItemAsync(FilingQueueItem item) =>
        Run(() =>
        {
            lock (_writeGate) FilingQueue.Upsert(item);
        });

    /// <summary>
    /// The queue; without <paramref name="includeTerminal"/> only the rows still in play — not
    /// Done and not Cancelled. Failed rows stay in play: they can be retried.
    /// </summary>
    public Task<List<FilingQueueItem>> GetFilingQueueAsync(bool includeTerminal) =>
        Run(() => FilingQueue.FindAll()
            .Where(i => includeTerminal || (i.Status != "Done" && i.Status != "Cancelled"))
            .OrderBy(i => i.CreatedUtc)
            .ToList());

    /// <summary>
    /// Unfiled rows with no filing status and no dismissed nudge, newest first, with bodies
    /// attached.
    /// </summary>
    public Task<List<EmailMessage>> GetUnreconciledFilingCandidatesAsync(string accountId, string folderPath, int take) =>
        Run(() => WithBodies(Emails.Find(x => x.AccountId == accountId && x.FolderPath == folderPath)
            .Where(e => !e.IsDeleted && !e.IsFiled && e.FilingStatus == null && !e.NudgeDismissed)
            .OrderByDescending(e => e.ReceivedDate)
            .Take(take)
            .ToList()));

    /// <summary>
    /// Matches a message when its Message-ID, In-Reply-To or any References entry is one of the
    /// thread ids, or when its normalised subject equals the given one; both sides drop angle
    /// brackets.
    /// </summary>
    public Task<List<EmailMessage>> GetThreadCandidatesAsync(string accountId, IReadOnlyCollection<string> threadIds,
        string? normalizedSubject, DateTime since, int take) =>
        Run(() =>
        {
            // Ids are trimmed and stripped of brackets, so "<a@host>" and "a@host" compare equal.
            var ids = new HashSet<string>(threadIds.Select(i => i.Trim().Trim('<', '>')), StringComparer.Ordinal);
            var cutoff = since.Kind == DateTimeKind.Local ? since.ToUniversalTime() : since;
            bool Shares(EmailMessage e) =>
                (e.MessageId != null && ids.Contains(e.MessageId.Trim().Trim('<', '>')))
                || (e.InReplyTo != null && ids.Contains(e.InReplyTo.Trim().Trim('<', '>')))
                || (e.References != null && e.References
                    .Split(new[] { ' ', '\r', '\n', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Any(r => ids.Contains(r.Trim('<', '>'))));

            // No thread ids and no subject match nothing, giving an empty list; the cutoff is
            // applied like in GetPendingOutboxEmailsAsync.
            return WithBodies(Emails.Find(x => x.AccountId == accountId)
                .Where(e => !e.IsDeleted && e.ReceivedDate >= cutoff)
                .Where(e => (ids.Count > 0 && Shares(e))
                            || (!string.IsNullOrEmpty(normalizedSubject)
                                && string.Equals(ConversationGrouper.NormalizeSubject(e.Subject), normalizedSubject, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(e => e.ReceivedDate)
                .Take(take)
                .ToList());
        });

    // ───────────────────────────── training data, embeddings, upkeep ─────────────────────────────

    /// <summary>
    /// Writes up to <paramref name="sampleSize"/> categorised messages (newest first) as CSV:
    /// subject, sender, text, category, priority.
    /// </summary>
    public Task ExportTrainingDataToCsvAsync(string outputPath, int sampleSize = 500) =>
        Run(() =>
        {
            // A negative sample size counts as zero, which writes just the header.
            var rows = Emails.FindAll()
                .Where(e => !e.IsDeleted && !string.IsNullOrEmpty(e.Category))
                .OrderByDescending(e => e.ReceivedDate)
                .Take(Math.Max(sampleSize, 0))
                .ToList();

            var csv = new StringBuilder();
            csv.AppendLine("Subject,From,Text,Category,IsHighPriority");
            foreach (var e in rows)
            {
                // Plain body text is preferred; the preview is used when no body text is stored.
                var text = Bodies.FindById(e.Id)?.Text;
                if (string.IsNullOrWhiteSpace(text)) text = e.Preview;
                csv.Append(Csv(e.Subject)).Append(',')
                   .Append(Csv(e.From)).Append(',')
                   .Append(Csv(text)).Append(',')
                   .Append(Csv(e.Category)).Append(',')
                   .AppendLine(e.IsHighPriority ? "1" : "0");
            }

            var dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // UTF-8 without a byte-order mark, so the header is the first thing in the file.
            File.WriteAllText(outputPath, csv.ToString(), new UTF8Encoding(false));
            _logger.LogInformation($"[Store] exported {rows.Count} training rows.");
        });

    /// <summary>
    /// Every field is quoted, line breaks become spaces and quotes are doubled: He said "hi" is
    /// written as "He said ""hi""".
    /// </summary>
    private static string Csv(string? value)
    {
        var flat = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        return "\"" + flat.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Rows count when they hold either a binary embedding or its JSON form.
    /// </summary>
    public Task<List<EmailMessage>> GetEmailsWithEmbeddingsAsync(string accountId) =>
        Run(() => Emails.Find(x => x.AccountId == accountId)
            .Where(e => !e.IsDeleted && (e.Embedding is { Length: > 0 } || !string.IsNullOrEmpty(e.EmbeddingJson)))
            .ToList());

    /// <summary>Compacts the file after large deletions; the key stays the same.</summary>
    public void OptimizeDatabase()
    {
        // Runs on the caller's thread, unlike the async methods.
        var db = Open();
        // Writes the log into the data file first, so the rebuild starts from a complete file.
        db.Checkpoint();
        // Passing the same key keeps the rebuilt file encrypted with it.
        db.Rebuild(new RebuildOptions { Password = _key });
    }
}
