/*
 * Presents a Gmail mailbox through the same mailbox contract the IMAP service fulfils, turning
 * folder operations into Gmail label calls and message operations into Gmail message calls. Every
 * request goes through CallAsync, which gets an authenticated GmailService for the current account
 * and turns a refused sign-in into MailSignInRequiredException. Folder paths map to label ids in
 * _labelIds, which GetFoldersAsync refreshes. Message ids map to per-folder numbers through _uids:
 * listing calls create and save those numbers, and every uid-based call later resolves them.
 * SetCredentials must run before any call, because CallAsync throws when no account is set.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using AlveNix.Core.Auth;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Security.SMime;
using Google;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using MailKit;
using MimeKit;

namespace AlveNix.Core.Services.Gmail;

/// <summary>
/// A Gmail mailbox through the Gmail REST API, for accounts signed in with Google.
///
/// Gmail has labels, not folders: each label is shown as a folder (INBOX as "INBOX", the other
/// system labels by their usual names, user labels by their name, nested with '/'), plus "All Mail"
/// for every message. Gmail has no UIDs either; <see cref="GmailUidMap"/> gives each message a
/// stable number per folder (kept in <c>gmail-uids-&lt;account id&gt;.json</c> next to the accounts
/// file), so the rest of the app can treat it like an IMAP folder.
///
/// Messages are read in full as raw RFC 822 and rendered like IMAP mail. Sending goes through
/// <see cref="SendMessageAsync"/>; Gmail files the sent copy itself.
/// </summary>
public class GmailEmailService : IEmailService
{
    /// <summary>
    /// Display paths for Gmail's system labels. SystemFolders pairs each of them with its label id,
    /// and IsSystemPath treats all of them, plus All Mail, as folders that can't be renamed or
    /// deleted.
    /// </summary>
    public const string InboxFolder = "INBOX";
    public const string SentFolder = "Sent";
    public const string DraftsFolder = "Drafts";
    public const string SpamFolder = "Spam";
    public const string TrashFolder = "Trash";
    /// <summary>Every message, whatever its labels (Gmail's archive).</summary>
    public const string AllMailFolder = "All Mail";

    /// <summary>
    /// The Gmail API's alias for the signed-in user, passed as the user id on every request.
    /// </summary>
    private const string Me = "me";
    /// <summary>
    /// Largest page asked of messages.list. ListIdsAsync asks for less on the last page so that no
    /// more than the requested maximum comes back.
    /// </summary>
    private const int PageSize = 500;
    /// <summary>
    /// How many metadata fetches FetchSummariesAsync lets run at once through its semaphore.
    /// </summary>
    private const int ParallelFetches = 8;

    // System labels shown as folders, by label id.
    private static readonly (string Id, string Path)[] SystemFolders =
    {
        ("INBOX", InboxFolder),
        ("STARRED", "Starred"),
        ("IMPORTANT", "Important"),
        ("SENT", SentFolder),
        ("DRAFT", DraftsFolder),
        ("SPAM", SpamFolder),
        ("TRASH", TrashFolder),
    };

    /// <summary>
    /// Headers asked for in metadata format. ToEmailMessage can read only these, so a header it
    /// needs must be listed here or its lookup returns null.
    /// </summary>
    private static readonly string[] MetadataHeaders =
    {
        "From", "To", "Cc", "Bcc", "Subject", "Date", "Message-ID", "In-Reply-To", "References",
        "Importance", "Priority", "X-Priority", "Content-Type",
    };

    private readonly GmailAuthService _auth;
    private readonly ILoggerService _logger;
    /// <summary>
    /// Folder for the per-account uid map file. When it is null or empty, the map is built with a
    /// null path.
    /// </summary>
    private readonly string? _dataFolder;

    private EmailAccount? _account;
    /// <summary>
    /// Replaced by SetCredentials when the account changes. Until then it is a map built with no
    /// file path.
    /// </summary>
    private GmailUidMap _uids = new(null);
    /// <summary>
    /// Set only by ConnectAsync after the profile call succeeds. It is cleared by an account change
    /// or a refused sign-in, and GetSeenFlagsAsync answers nothing while it is false.
    /// </summary>
    private bool _connected;
    // Folder path → label id (null for "All Mail"), refreshed whenever the labels are listed.
    private readonly ConcurrentDictionary<string, string?> _labelIds = new(StringComparer.OrdinalIgnoreCase);

    public GmailEmailService(GmailAuthService auth, ILoggerService logger, string? dataFolder = null)
    {
        _auth = auth;
        _logger = logger;
        _dataFolder = dataFolder;
        // Seeded before any listing, so CanOpenFolderAsync and LabelIdAsync can resolve the system
        // folders and All Mail without a network call.
        foreach (var (id, path) in SystemFolders) _labelIds[path] = id;
        _labelIds[AllMailFolder] = null;
    }

    public bool IsConnected => _connected;

    public void SetCredentials(EmailAccount account)
    {
        // Only a different account id counts as a change. Passing the same account again with new
        // details keeps the uid map and the connected state.
        var changed = _account == null || _account.Id != account.Id;
        _account = account;
        if (changed)
        {
            // Each account gets its own file; account id abc gives gmail-uids-abc.json in the data
            // folder, so numbers already handed out stay the same after a restart.
            _uids = new GmailUidMap(string.IsNullOrEmpty(_dataFolder)
                ? null
                : Path.Combine(_dataFolder, $"gmail-uids-{account.Id}.json"));
            // The new account has not been checked yet, so it counts as disconnected until
            // ConnectAsync succeeds for it.
            _connected = false;
        }
    }

    /// <summary>
    /// Null-forgiving: until SetCredentials has run, this returns null.
    /// </summary>
    public EmailAccount GetAccount() => _account!;

    public async Task InitializeAsync(EmailAccount account)
    {
        SetCredentials(account);
        await ConnectAsync();
    }

    /// <summary>Checks the sign-in with the mailbox profile; the API itself needs no open connection.</summary>
    public async Task ConnectAsync()
    {
        // A cheap authenticated request. A refused sign-in comes out of CallAsync as
        // MailSignInRequiredException, and the flag stays false.
        await CallAsync(s => s.Users.GetProfile(Me).ExecuteAsync());
        _connected = true;
    }

    // ───────────────────────────── folders (labels) ─────────────────────────────

    public async Task<bool> CanOpenFolderAsync(string folderPath)
    {
        // A known path answers without a request. An unknown one triggers a single label listing,
        // which also picks up labels created elsewhere.
        if (_labelIds.ContainsKey(folderPath)) return true;
        await GetFoldersAsync();
        return _labelIds.ContainsKey(folderPath);
    }

    public async Task<List<Folder>> GetFoldersAsync()
    {
        // One request returns every label of the account, system and user alike.
        var labels = await CallAsync(s => s.Users.Labels.List(Me).ExecuteAsync());
        var accountId = _account?.Id ?? string.Empty;
        var folders = new List<Folder>();

        foreach (var (id, path) in SystemFolders)
        {
            // A system label missing from the account's list is skipped, except INBOX, which is
            // always shown. When the list itself is null, the comparison gives null rather than
            // false, so every system folder is kept.
            if (labels.Labels?.Any(l => l.Id == id) == false && id != "INBOX") continue;
            _labelIds[path] = id;
            folders.Add(new Folder { AccountId = accountId, Name = path, Path = path, ParentPath = string.Empty });
        }
        // All Mail has no label id. The null value makes ListIdsAsync list without a label filter.
        _labelIds[AllMailFolder] = null;
        folders.Add(new Folder { AccountId = accountId, Name = AllMailFolder, Path = AllMailFolder, ParentPath = string.Empty });

        // User labels are sorted by full name, ignoring case, so A comes just before A/B and the
        // children of one parent stay together.
        foreach (var label in (labels.Labels ?? new List<Label>())
                     .Where(l => !string.Equals(l.Type, "system", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrEmpty(label.Name)) continue;
            _labelIds[label.Name] = label.Id;
            // The name is the part after the last '/', and the parent is the part before it: A/B/C
            // gives name C with parent A/B. A leading '/' (cut 0) gives the name after it but an
            // empty parent.
            var cut = label.Name.LastIndexOf('/');
            folders.Add(new Folder
            {
                AccountId = accountId,
                Name = cut >= 0 ? label.Name[(cut + 1)..] : label.Name,
                Path = label.Name,
                ParentPath = cut > 0 ? label.Name[..cut] : string.Empty,
            });
        }
        return folders;
    }

    /// <summary>
    /// Gmail labels are all selectable, so the sync gets the same list as the UI.
    /// </summary>
    public Task<List<Folder>> GetFoldersForSyncAsync() => GetFoldersAsync();

    /// <summary>
    /// Fixed paths: the special folders are always the system labels, so no lookup is needed.
    /// </summary>
    public Task<string> GetJunkFolderAsync() => Task.FromResult(SpamFolder);

    public Task<string> GetSentFolderAsync() => Task.FromResult(SentFolder);

    public Task<string> GetArchiveFolderAsync() => Task.FromResult(AllMailFolder);

    /// <summary>
    /// Label names nest with '/'. CreateFolderAsync joins paths with it, and GetFoldersAsync splits
    /// them on it.
    /// </summary>
    public char GetPathDelimiter() => '/';

    public async Task CreateFolderAsync(string fullPath)
    {
        // The whole path becomes one label name. Unlike the IMAP service, no parent labels are
        // created first.
        var created = await CallAsync(s => s.Users.Labels.Create(new Label
        {
            Name = fullPath,
            LabelListVisibility = "labelShow",
            MessageListVisibility = "show",
        }, Me).ExecuteAsync());
        // Records the name Gmail returns, or the requested path when it returns none, so the new
        // folder resolves without another listing.
        _labelIds[created.Name ?? fullPath] = created.Id;
    }

    /// <summary>
    /// Joined with '/': parent A and name B create label A/B. An empty parent makes a top-level
    /// label.
    /// </summary>
    public Task CreateFolderAsync(string folderName, string parentPath) =>
        CreateFolderAsync(string.IsNullOrEmpty(parentPath) ? folderName : parentPath + "/" + folderName);

    public async Task RenameFolderAsync(string oldPath, string newLeafName)
    {
        // Only the last segment changes: A/B renamed to C becomes A/C. A path with no '/', or only
        // a leading one, becomes just the new name.
        var cut = oldPath.LastIndexOf('/');
        var newPath = cut > 0 ? oldPath[..cut] + "/" + newLeafName : newLeafName;
        // The labels are listed again first, so the affected set below matches what the server has
        // now.
        await GetFoldersAsync();

        // Gmail nests by name, so the labels under the folder are renamed with it.
        var affected = _labelIds
            .Where(kv => kv.Value != null && !IsSystemPath(kv.Key)
                && (string.Equals(kv.Key, oldPath, StringComparison.OrdinalIgnoreCase)
                    || kv.Key.StartsWith(oldPath + "/", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // No user label matched. System folders are filtered out above, so asking to rename one
        // also ends here.
        if (affected.Count == 0) throw new FolderNotFoundException(oldPath);

        foreach (var (path, id) in affected)
        {
            // The old prefix is swapped for the new one and the tail is kept: with A/B renamed to
            // A/C, the child A/B/X becomes A/C/X.
            var renamed = newPath + path[oldPath.Length..];
            await CallAsync(s => s.Users.Labels.Patch(new Label { Name = renamed }, Me, id!).ExecuteAsync());
            // The map is updated entry by entry as each patch succeeds. If a patch fails partway,
            // the map still matches the labels already renamed.
            _labelIds.TryRemove(path, out _);
            _labelIds[renamed] = id;
        }
    }

    public async Task DeleteFolderAsync(string folderPath)
    {
        // Checked first because system labels have real ids and would otherwise reach the delete
        // call; All Mail would only fail below as not found.
        if (IsSystemPath(folderPath)) throw new InvalidOperationException("Gmail's own folders can't be deleted.");
        var id = await LabelIdAsync(folderPath) ?? throw new FolderNotFoundException(folderPath);
        await CallAsync(s => s.Users.Labels.Delete(Me, id).ExecuteAsync());
        _labelIds.TryRemove(folderPath, out _);
    }

    private static bool IsSystemPath(string path) =>
        string.Equals(path, AllMailFolder, StringComparison.OrdinalIgnoreCase)
        || SystemFolders.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>The label id of a folder path; null for "All Mail". Unknown paths refresh the labels once.</summary>
    private async Task<string?> LabelIdAsync(string folderPath)
    {
        // An unknown path costs one label listing. A path still unknown after that throws instead
        // of returning null, so a null result stands for an entry without a label id, such as All
        // Mail.
        if (_labelIds.TryGetValue(folderPath, out var id)) return id;
        await GetFoldersAsync();
        if (_labelIds.TryGetValue(folderPath, out id)) return id;
        throw new FolderNotFoundException(folderPath);
    }

    /// <summary>
    /// messages.list leaves Spam and Trash out unless IncludeSpamTrash is set. ListIdsAsync sets it
    /// only for these two folders.
    /// </summary>
    private static bool IsSpamOrTrash(string folderPath) =>
        string.Equals(folderPath, SpamFolder, StringComparison.OrdinalIgnoreCase)
        || string.Equals(folderPath, TrashFolder, StringComparison.OrdinalIgnoreCase);

    // ───────────────────────────── listing messages ─────────────────────────────

    public async Task<List<EmailMessage>> GetEmails(string folderName, int count)
    {
        // A count of zero or less returns at once, before any label lookup or request.
        if (count <= 0) return new List<EmailMessage>();
        var ids = await ListIdsAsync(folderName, null, count);
        return await FetchSummariesAsync(folderName, ids, CancellationToken.None);
    }

    public async Task<HashSet<uint>> GetAllEmailUidsAsync(string folderName)
    {
        var ids = await ListIdsAsync(folderName, null, int.MaxValue);
        // Any id seen for the first time gets a new number, so the set can contain fresh numbers.
        // The map is saved afterwards so they survive a restart.
        var uids = ids.Select(id => _uids.GetOrCreate(folderName, id)).ToHashSet();
        _uids.SaveIfChanged();
        return uids;
    }

    public async Task<List<EmailMessage>> GetEmailSummariesByUidAsync(string folderName, IEnumerable<uint> uids)
    {
        // Numbers the map can't turn back into ids are dropped without notice, so the result can
        // be shorter than the input.
        var ids = uids.Distinct()
            .Select(u => _uids.Resolve(folderName, u))
            .Where(id => id != null)
            .Select(id => id!)
            .ToList();
        return await FetchSummariesAsync(folderName, ids, CancellationToken.None);
    }

    public async Task<List<EmailMessage>> GetRecentEmailsAsync(string folderName, int days)
    {
        // The query counts whole days, and zero or negative days still ask for one: 0 becomes
        // newer_than:1d.
        var ids = await ListIdsAsync(folderName, $"newer_than:{Math.Max(days, 1)}d", int.MaxValue);
        return await FetchSummariesAsync(folderName, ids, CancellationToken.None);
    }

    /// <summary>Message ids in a folder (newest first), up to <paramref name="max"/>, optionally narrowed by a Gmail query.</summary>
    private async Task<List<string>> ListIdsAsync(string folderPath, string? query, int max, CancellationToken ct = default)
    {
        // Resolved once, before paging. A null label id for All Mail lists without a label filter.
        var labelId = await LabelIdAsync(folderPath);
        var ids = new List<string>();
        string? pageToken = null;
        do
        {
            var response = await CallAsync(s =>
            {
                var request = s.Users.Messages.List(Me);
                if (labelId != null) request.LabelIds = labelId;
                request.Q = query;
                // Each page asks only for what is still missing: with max 700, the first page asks
                // for 500 and the second for 200.
                request.MaxResults = Math.Min(PageSize, max - ids.Count);
                request.PageToken = pageToken;
                request.IncludeSpamTrash = IsSpamOrTrash(folderPath);
                return request.ExecuteAsync(ct);
            });
            if (response.Messages != null)
                ids.AddRange(response.Messages.Select(m => m.Id).Where(id => !string.IsNullOrEmpty(id)));
            // The loop ends when Gmail gives no next page token or the requested maximum has been
            // collected.
            pageToken = response.NextPageToken;
        } while (!string.IsNullOrEmpty(pageToken) && ids.Count < max);
        return ids;
    }

    private async Task<List<EmailMessage>> FetchSummariesAsync(string folderPath, IReadOnlyList<string> ids, CancellationToken ct)
    {
        // Each result goes into the slot for its input position, so the output keeps the order of
        // ids whichever fetch finishes first.
        var result = new EmailMessage?[ids.Count];
        // Limits concurrent requests to ParallelFetches. Each task waits here before its call and
        // releases in finally.
        using var gate = new SemaphoreSlim(ParallelFetches);
        var tasks = ids.Select(async (id, i) =>
        {
            await gate.WaitAsync(ct);
            try
            {
                var message = await CallAsync(s =>
                {
                    var request = s.Users.Messages.Get(Me, id);
                    request.Format = UsersResource.MessagesResource.GetRequest.FormatEnum.Metadata;
                    request.MetadataHeaders = MetadataHeaders;
                    return request.ExecuteAsync(ct);
                });
                // The conversion also looks up or creates the folder number for each message
                // through _uids.
                result[i] = ToEmailMessage(message, folderPath);
            }
            catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
            {
                // Gone between the list and the fetch.
            }
            finally
            {
                gate.Release();
            }
        });
        // Waits for every fetch. Any exception other than not-found makes the whole call fail once
        // all tasks have finished.
        await Task.WhenAll(tasks);
        // Saved once after all fetches, which covers every number created during conversion.
        _uids.SaveIfChanged();
        // Messages that vanished left null slots, which are dropped here.
        return result.Where(m => m != null).Select(m => m!).ToList();
    }

    private EmailMessage ToEmailMessage(Message message, string folderPath)
    {
        // The header lookup ignores case and takes the first header of that name among those asked
        // for in MetadataHeaders.
        string? Header(string name) => message.Payload?.Headers?
            .FirstOrDefault(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;

        // Gmail marks read state only by the absence of the UNREAD label.
        var labels = message.LabelIds ?? new List<string>();
        // The top-level Content-Type header drives the attachment, signed and encrypted flags. The
        // payload's MIME type is the fallback.
        var contentType = Header("Content-Type") ?? message.Payload?.MimeType ?? string.Empty;
        // HasAttachments is judged only from the top-level type: multipart/mixed counts, other
        // types don't. Encrypted means pkcs7-mime that is not signed-data. InternalDate is
        // milliseconds since the Unix epoch; without it, the message is dated now.
        var email = new EmailMessage
        {
            Uid = _uids.GetOrCreate(folderPath, message.Id),
            AccountId = _account?.Id ?? string.Empty,
            FolderPath = folderPath,
            Subject = Decode(Header("Subject")),
            From = Decode(Header("From")),
            To = Decode(Header("To")),
            Cc = Header("Cc") is { Length: > 0 } cc ? Decode(cc) : null,
            Bcc = Header("Bcc") is { Length: > 0 } bcc ? Decode(bcc) : null,
            MessageId = Header("Message-ID")?.Trim().Trim('<', '>'),
            InReplyTo = Header("In-Reply-To")?.Trim().Trim('<', '>'),
            References = Header("References"),
            Preview = WebUtility.HtmlDecode(message.Snippet ?? string.Empty).Trim(),
            IsRead = !labels.Contains("UNREAD"),
            ReceivedDate = message.InternalDate is long ms
                ? DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime
                : DateTime.UtcNow,
            HasAttachments = contentType.StartsWith("multipart/mixed", StringComparison.OrdinalIgnoreCase),
            IsSigned = contentType.StartsWith("multipart/signed", StringComparison.OrdinalIgnoreCase),
            IsEncrypted = contentType.Contains("pkcs7-mime", StringComparison.OrdinalIgnoreCase)
                          && !contentType.Contains("signed-data", StringComparison.OrdinalIgnoreCase),
            IsHighPriority = IsHighPriority(Header("Importance"), Header("Priority"), Header("X-Priority")),
        };
        email.GenerateId();
        return email;
    }

    // Gmail hands headers back as sent; encoded words ("=?utf-8?…") are decoded here.
    private static string Decode(string? value)
    {
        // Null and empty both give an empty string, so Subject, From and To are never null.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        try
        {
            // The header text is turned into UTF-8 bytes and decoded as RFC 2047, so =?...?=
            // encoded words become plain text and ordinary text passes through.
            return MimeKit.Utils.Rfc2047.DecodeText(Encoding.UTF8.GetBytes(value));
        }
        catch
        {
            // If decoding fails for any reason, the header is used exactly as Gmail returned it.
            return value;
        }
    }

    private static bool IsHighPriority(string? importance, string? priority, string? xPriority)
    {
        if (importance != null && importance.Trim().Equals("high", StringComparison.OrdinalIgnoreCase)) return true;
        if (priority != null && priority.Trim().Equals("urgent", StringComparison.OrdinalIgnoreCase)) return true;
        var x = xPriority?.Trim();
        // X-Priority is judged by its first character, where 1 or 2 means high: "2 (High)" counts,
        // "3 (Normal)" does not.
        return !string.IsNullOrEmpty(x) && (x[0] == '1' || x[0] == '2');
    }

    // ───────────────────────────── bodies and attachments ─────────────────────────────

    public Task<(string Body, List<AttachmentInfo> Attachments)> GetEmailBodyAsync(string folderPath, uint uid) =>
        GetEmailBodyAsync(folderPath, uid, null, CancellationToken.None);

    public async Task<(string Body, List<AttachmentInfo> Attachments)> GetEmailBodyAsync(string folderPath, uint uid,
        Action<string>? onTextReady, CancellationToken cancellationToken)
    {
        // Opening a message always downloads the full raw message and parses it.
        var message = await GetMimeMessageAsync(folderPath, uid, cancellationToken);
        var (html, attachments, _) = Render(message);
        // The callback gets the same HTML that is returned; there is no earlier partial text to
        // report.
        onTextReady?.Invoke(html);
        return (html, attachments);
    }

    /// <summary>
    /// The Gmail API hands out a message whole or not at all (raw), so a prefetch larger than
    /// <paramref name="maxBytes"/> is left for when the message is opened: it returns no body then.
    /// </summary>
    public async Task<(string Body, List<AttachmentInfo> Attachments)> GetEmailBodyForPrefetchAsync(string folderPath,
        uint uid, int maxBytes, CancellationToken cancellationToken)
    {
        // Resolving the id first throws MessageNotFoundException, before any request, for a number
        // the map no longer knows.
        var id = ResolveId(folderPath, uid);
        var minimal = await CallAsync(s =>
        {
            var request = s.Users.Messages.Get(Me, id);
            request.Format = UsersResource.MessagesResource.GetRequest.FormatEnum.Minimal;
            return request.ExecuteAsync(cancellationToken);
        });
        // A missing size estimate counts as 0, so the message is then fetched in full. With
        // maxBytes 100000, an estimate of 250000 returns an empty body and no attachments.
        if ((minimal.SizeEstimate ?? 0) > maxBytes)
            return (string.Empty, new List<AttachmentInfo>());
        // The full fetch repeats the id lookup and makes a second request for the raw message,
        // after the minimal one.
        return await GetEmailBodyAsync(folderPath, uid, null, cancellationToken);
    }

    public async Task DownloadAttachmentAsync(string folderPath, uint emailUid, string fileName, string savePath, int index = -1)
    {
        var bytes = await DownloadAttachmentBytesAsync(folderPath, emailUid, fileName, index);
        // Creates the target directory when the path has one. A bare file name is written relative
        // to the current directory.
        var directory = Path.GetDirectoryName(savePath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        await File.WriteAllBytesAsync(savePath, bytes);
    }

    public async Task<byte[]> DownloadAttachmentBytesAsync(string folderPath, uint emailUid, string fileName, int index = -1)
    {
        // The whole message is downloaded and rendered again to rebuild the attachment list and
        // parts, then the shared IMAP helper picks the requested one.
        var message = await GetMimeMessageAsync(folderPath, emailUid, CancellationToken.None);
        var (_, infos, parts) = Render(message);
        return await ImapEmailService.AttachmentBytesAsync(infos, parts, fileName, index);
    }

    public async Task<byte[]> GetRawMessageAsync(string folderPath, uint uid, CancellationToken cancellationToken)
    {
        // Returns the decoded raw bytes as Gmail sent them, without parsing.
        return await GetRawAsync(ResolveId(folderPath, uid), cancellationToken);
    }

    private async Task<MimeMessage> GetMimeMessageAsync(string folderPath, uint uid, CancellationToken ct)
    {
        var raw = await GetRawAsync(ResolveId(folderPath, uid), ct);
        using var stream = new MemoryStream(raw);
        // MimeKit parses the raw bytes in memory; the stream exists only for this call.
        return await MimeMessage.LoadAsync(stream, ct);
    }

    private async Task<byte[]> GetRawAsync(string id, CancellationToken ct)
    {
        try
        {
            var message = await CallAsync(s =>
            {
                var request = s.Users.Messages.Get(Me, id);
                request.Format = UsersResource.MessagesResource.GetRequest.FormatEnum.Raw;
                return request.ExecuteAsync(ct);
            });
            // A missing Raw field gives an empty byte array.
            return FromBase64Url(message.Raw ?? string.Empty);
        }
        catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
        {
            // A 404 means the id is gone on the server. It becomes the same exception type
            // ResolveId throws for an unknown number.
            throw new MessageNotFoundException("The message is no longer in this mailbox.");
        }
    }

    /// <summary>
    /// Only the local map is checked; a number never handed out for this folder fails here without
    /// a request.
    /// </summary>
    private string ResolveId(string folderPath, uint uid) =>
        _uids.Resolve(folderPath, uid) ?? throw new MessageNotFoundException("The message is no longer in this folder.");

    /// <summary>As the IMAP service shows a message: HTML, attachment list, and the attachment parts in that order.</summary>
    private static (string Html, List<AttachmentInfo> Attachments, List<MimeEntity> Parts) Render(MimeMessage message)
    {
        // S/MIME mail is opened by SMimeService. Each attachment's content type is then
        // overwritten with the MIME type of the part at the same index, up to the shorter of the
        // two lists.
        if (message.Body != null && SMimeService.IsSMime(message.Body.ContentType))
        {
            var opened = new SMimeService().OpenForDisplay(message);
            for (var i = 0; i < opened.Attachments.Count && i < opened.Parts.Count; i++)
                opened.Attachments[i].ContentType = opened.Parts[i].ContentType.MimeType;
            return opened;
        }

        var html = message.HtmlBody;
        // Plain text is HTML-encoded and wrapped in a pre-wrap block, so angle brackets show as
        // text and line breaks are kept.
        if (string.IsNullOrEmpty(html))
            html = "<pre style=\"white-space:pre-wrap;font-family:inherit\">" + WebUtility.HtmlEncode(message.TextBody ?? string.Empty) + "</pre>";

        // cid: references become data URIs through the IMAP service's helper.
        html = ImapEmailService.InlineCidImages(message, html);

        // The order of message.Attachments sets each AttachmentInfo.Index. AttachmentBytesAsync
        // later matches against this same list.
        var parts = message.Attachments.ToList();
        var infos = parts.Select((a, i) =>
        {
            // The size is the decoded content length, found by decoding the whole part into
            // memory. Entities that are not MimeParts, such as attached messages, report 0.
            long size = 0;
            if (a is MimePart { Content: { } content })
            {
                using var counter = new MemoryStream();
                content.DecodeTo(counter);
                size = counter.Length;
            }
            // The file name comes from Content-Disposition, then from the part's own name. An
            // attached message uses its subject plus .eml, or message.eml when it has no subject;
            // anything else is Unknown. IsInline is true only when a disposition exists and is not
            // attachment.
            return new AttachmentInfo
            {
                FileName = a.ContentDisposition?.FileName ?? (a as MimePart)?.FileName
                           ?? (a is MimeKit.MessagePart mp ? (mp.Message?.Subject ?? "message") + ".eml" : "Unknown"),
                ContentType = a.ContentType.MimeType,
                ContentId = a.ContentId ?? string.Empty,
                IsInline = a.ContentDisposition?.IsAttachment == false,
                FileSize = size,
                Index = i,
            };
        }).ToList();
        return (html, infos, parts);
    }

    // ───────────────────────────── writing ─────────────────────────────

    /// <summary>Sends a message through Gmail; Gmail files it under Sent itself.</summary>
    public async Task SendMessageAsync(MimeMessage message, CancellationToken ct = default)
    {
        // Gmail takes the whole MIME message as URL-safe base64 in the Raw field.
        var raw = ToBase64Url(message);
        await CallAsync(s => s.Users.Messages.Send(new Message { Raw = raw }, Me).ExecuteAsync(ct));
    }

    /// <summary>What the app puts on the server without sending it is a draft.</summary>
    public Task AppendMessageAsync(MimeMessage message) => InsertAsync(message, "DRAFT");

    /// <summary>
    /// Stored under the SENT label without sending it.
    /// </summary>
    public Task AppendSentMessageAsync(MimeMessage message) => InsertAsync(message, "SENT");

    /// <summary>
    /// Insert stores the message under the one given label, without sending it.
    /// </summary>
    private async Task InsertAsync(MimeMessage message, string labelId)
    {
        var raw = ToBase64Url(message);
        await CallAsync(s => s.Users.Messages.Insert(new Message { Raw = raw, LabelIds = new List<string> { labelId } }, Me).ExecuteAsync());
    }

    public async Task MoveMessageAsync(uint uid, string sourceFolderPath, string destinationFolderPath)
    {
        // All three lookups run before any change, so an unknown number or folder fails without
        // touching the message.
        var id = ResolveId(sourceFolderPath, uid);
        var source = await LabelIdAsync(sourceFolderPath);
        var destination = await LabelIdAsync(destinationFolderPath);

        // Trash goes through Gmail's trash call rather than a label change.
        if (destination == "TRASH")
        {
            await CallAsync(s => s.Users.Messages.Trash(Me, id).ExecuteAsync());
        }
        else
        {
            // INBOX to a label Work adds Work and removes INBOX. All Mail to Work only adds Work.
            // INBOX to All Mail only removes INBOX, which archives the message.
            var change = new ModifyMessageRequest
            {
                AddLabelIds = destination != null ? new List<string> { destination } : new List<string>(),
                // Leaving "All Mail" removes nothing; moving out of a label takes the label off.
                RemoveLabelIds = source != null && source != destination ? new List<string> { source } : new List<string>(),
            };
            await CallAsync(s => s.Users.Messages.Modify(change, Me, id).ExecuteAsync());
        }

        // The message now has a number in the destination folder too.
        _uids.GetOrCreate(destinationFolderPath, id);
        // Saved now, so the new number is kept even if the app stops before the next listing.
        _uids.SaveIfChanged();
    }

    /// <summary>Moves the message to Trash; in Trash or Spam it is deleted for good.</summary>
    public async Task DeleteMessageAsync(string folderPath, uint uid)
    {
        var id = ResolveId(folderPath, uid);
        // In Spam or Trash the message is deleted for good; in any other folder it is sent to
        // Trash.
        if (IsSpamOrTrash(folderPath))
            await CallAsync(s => s.Users.Messages.Delete(Me, id).ExecuteAsync());
        else
            await CallAsync(s => s.Users.Messages.Trash(Me, id).ExecuteAsync());
    }

    /// <summary>A replaced draft is deleted for good, not trashed.</summary>
    public async Task DeleteDraftAsync(string folderPath, uint uid)
    {
        var id = ResolveId(folderPath, uid);
        await CallAsync(s => s.Users.Messages.Delete(Me, id).ExecuteAsync());
    }

    public async Task DeleteDraftAsync(string messageId)
    {
        // Drafts are searched with Gmail's rfc822msgid query, and every match is deleted for good,
        // so all copies with that Message-ID go.
        foreach (var id in await ListIdsAsync(DraftsFolder, "rfc822msgid:" + messageId, int.MaxValue))
            await CallAsync(s => s.Users.Messages.Delete(Me, id).ExecuteAsync());
    }

    public Task MarkAsReadAsync(string folderPath, uint uid) => SetUnreadAsync(folderPath, uid, unread: false);

    public Task MarkAsUnreadAsync(string folderPath, uint uid) => SetUnreadAsync(folderPath, uid, unread: true);

    private async Task SetUnreadAsync(string folderPath, uint uid, bool unread)
    {
        var id = ResolveId(folderPath, uid);
        // UNREAD is added to mark a message unread and removed to mark it read; the other list
        // stays empty.
        var change = new ModifyMessageRequest
        {
            AddLabelIds = unread ? new List<string> { "UNREAD" } : new List<string>(),
            RemoveLabelIds = unread ? new List<string>() : new List<string> { "UNREAD" },
        };
        await CallAsync(s => s.Users.Messages.Modify(change, Me, id).ExecuteAsync());
    }

    public async Task<Dictionary<uint, bool>> GetSeenFlagsAsync(string folderPath, IEnumerable<uint> uids)
    {
        var seen = new Dictionary<uint, bool>();
        // While not connected, no requests are made and callers get an empty dictionary.
        if (!_connected) return seen;
        // One minimal request per message, one after another, so the time taken grows with the
        // number of uids.
        foreach (var uid in uids.Distinct())
        {
            var id = _uids.Resolve(folderPath, uid);
            // Numbers the map doesn't know are left out of the result.
            if (id == null) continue;
            try
            {
                var message = await CallAsync(s =>
                {
                    var request = s.Users.Messages.Get(Me, id);
                    request.Format = UsersResource.MessagesResource.GetRequest.FormatEnum.Minimal;
                    return request.ExecuteAsync();
                });
                // A missing label list counts as read; only an UNREAD label makes the value false.
                seen[uid] = message.LabelIds?.Contains("UNREAD") != true;
            }
            catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
            {
                // Gone on the server; the caller's sync removes it.
            }
        }
        return seen;
    }

    /// <summary>Deletes every message in the folder for good; returns how many.</summary>
    public async Task<int> EmptyFolderAsync(string folderPath)
    {
        // Every id in the folder is listed first, then deleted one request at a time.
        var ids = await ListIdsAsync(folderPath, null, int.MaxValue);
        var removed = 0;
        foreach (var id in ids)
        {
            try
            {
                await CallAsync(s => s.Users.Messages.Delete(Me, id).ExecuteAsync());
                // Counts only deletions that succeeded. A message already gone is skipped; any
                // other error leaves the loop and the count is lost.
                removed++;
            }
            catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
            {
                // Already gone.
            }
        }
        return removed;
    }

    // ───────────────────────────── server search ─────────────────────────────

    public async Task<List<EmailMessage>> SearchServerAsync(string text, CancellationToken cancellationToken)
    {
        // ServerSearch.TextFor prepares the user's text. A blank result means no request is made.
        var term = ServerSearch.TextFor(text);
        if (string.IsNullOrWhiteSpace(term)) return new List<EmailMessage>();

        // Gmail searches the whole mailbox at once; each hit is listed under "All Mail".
        var ids = await ListIdsAsync(AllMailFolder, term, ServerSearch.TotalCap, cancellationToken);
        // Hits get numbers in the All Mail folder, so opening one later resolves through that
        // folder.
        return await FetchSummariesAsync(AllMailFolder, ids, cancellationToken);
    }

    // ───────────────────────────── plumbing ─────────────────────────────

    /// <summary>
    /// Runs one API call. A refresh token Google refuses for good becomes
    /// <see cref="MailSignInRequiredException"/> (the sync stops and asks to sign in again).
    /// </summary>
    private async Task<T> CallAsync<T>(Func<GmailService, Task<T>> call)
    {
        // Every Gmail call needs SetCredentials to have run first.
        var account = _account ?? throw new InvalidOperationException("The Gmail account is not set.");
        try
        {
            // A service is asked of GmailAuthService on every call, so each request uses the
            // account's current credentials.
            var service = await _auth.GetAuthenticatedServiceAsync(account);
            return await call(service);
        }
        catch (Exception ex) when (ex is not MailSignInRequiredException && GmailAuthService.IsSignInRefused(ex))
        {
            // The refused credentials are dropped from the auth service and the service is marked
            // disconnected before the sign-in exception is thrown.
            _connected = false;
            _auth.Forget(account.Id);
            _logger.LogWarning("[Gmail] Google refused the account's sign-in; it must be signed in again.");
            throw new MailSignInRequiredException("Google no longer accepts this account's sign-in. Remove the account and add it again.");
        }
        catch (MailSignInRequiredException)
        {
            // A sign-in failure raised elsewhere also marks the service disconnected, then passes
            // on unchanged.
            _connected = false;
            throw;
        }
    }

    private static string ToBase64Url(MimeMessage message)
    {
        using var stream = new MemoryStream();
        message.WriteTo(stream);
        // Standard base64 made URL-safe: '+' becomes '-', '/' becomes '_', and trailing '='
        // padding is dropped.
        return Convert.ToBase64String(stream.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static byte[] FromBase64Url(string s)
    {
        var b64 = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of four characters: a 10-character string gets two '='
        // and a 12-character one gets none.
        return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
    }
}
