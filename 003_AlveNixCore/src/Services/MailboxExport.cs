/*
 * Exports an IMAP account to a ZIP with one mbox entry per folder. ExportAsync reads the folder
 * list, leaving out empty paths and the unified inbox. For each folder, one ExecuteSyncAsync call
 * lists every UID, then further calls fetch the messages Batch at a time and stream each one
 * through MboxWriter into that folder's entry. SafePath and then Unique build the entry names, so
 * no two folders share one. The counts of written and skipped messages go into a README entry and
 * into the returned Result.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;

namespace AlveNix.Core.Services
{
    /// <summary>
    /// Saves every folder of an IMAP account as an .mbox file, zipped.
    /// </summary>
    public class MailboxExport
    {
        /// <summary>
        /// UIDs fetched per ExecuteSyncAsync call, and the step between progress reports.
        /// </summary>
        public const int Batch = 100;

        private readonly ILoggerService _logger;

        public MailboxExport(ILoggerService logger)
        {
            _logger = logger;
        }

        public async Task<Result> ExportAsync(IEmailService service, EmailAccount account, string zipPath,
                                              IProgress<string>? progress, CancellationToken ct)
        {
            // MailboxExportRunner shows the message of this exception to the user as it stands.
            if (service is not IImapEmailService imap)
                throw new InvalidOperationException($"This account cannot be exported from the app. Google accounts connected with Google sign-in can use Google Takeout instead.");

            progress?.Report("Reading the folder list…");
            var folders = (await imap.GetFoldersForSyncAsync())
                .Where(f => !string.IsNullOrEmpty(f.Path) && !UnifiedInbox.Is(f.Path))
                .ToList();

            var messages = 0;
            var skipped = 0;
            var done = 0;
            // Entry names already used in the ZIP, compared ignoring case.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // FileMode.Create overwrites any existing file at zipPath.
            await using var file = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true);
            using var zip = new ZipArchive(file, ZipArchiveMode.Create);

            foreach (var folder in folders)
            {
                ct.ThrowIfCancellationRequested();
                done++;
                // In ZipArchiveMode.Create only one entry can be open at a time. The await using
                // scope closes mbox before the next folder's CreateEntry runs.
                var entry = zip.CreateEntry(Unique(SafePath(folder.Path) + ".mbox", names), CompressionLevel.Fastest);
                await using var mbox = entry.Open();

                // Stays empty for a NoSelect folder, which then gets an empty .mbox entry and
                // skips the batch loop.
                IList<UniqueId> uids = [];
                await imap.ExecuteSyncAsync(async client =>
                {
                    var f = await client.GetFolderAsync(folder.Path, ct);
                    if ((f.Attributes & FolderAttributes.NoSelect) != 0) return;
                    await f.OpenAsync(FolderAccess.ReadOnly, ct);
                    uids = await f.SearchAsync(SearchQuery.All, ct);
                });

                // For example, 250 UIDs give batches of 100, 100 and 50, and progress reports 100,
                // 200 and 250 of 250.
                for (int start = 0; start < uids.Count; start += Batch)
                {
                    ct.ThrowIfCancellationRequested();
                    var batch = uids.Skip(start).Take(Batch).ToList();
                    progress?.Report($"{folder.Name}: {Math.Min(start + Batch, uids.Count):N0} of {uids.Count:N0} · folder {done} of {folders.Count}");

                    await imap.ExecuteSyncAsync(async client =>
                    {
                        var f = await client.GetFolderAsync(folder.Path, ct);
                        // Each batch gets the folder again and reopens it when it is not open,
                        // because it may have closed between calls.
                        if (!f.IsOpen) await f.OpenAsync(FolderAccess.ReadOnly, ct);

                        var summaries = await f.FetchAsync(batch, MessageSummaryItems.UniqueId | MessageSummaryItems.InternalDate, ct);
                        // A message without an InternalDate, or missing from the summaries, is
                        // dated with the current UTC time.
                        var dates = summaries.ToDictionary(s => s.UniqueId, s => s.InternalDate ?? DateTimeOffset.UtcNow);

                        foreach (var uid in batch)
                        {
                            // A message that can't be fetched only counts as skipped. Any other
                            // exception ends the whole export.
                            try
                            {
                                await using var raw = await f.GetStreamAsync(uid, ct);
                                await MboxWriter.WriteMessageAsync(raw, mbox, dates.GetValueOrDefault(uid, DateTimeOffset.UtcNow), ct);
                                messages++;
                            }
                            catch (Exception ex) when (ex is MessageNotFoundException or ImapCommandException)
                            {
                                skipped++;   // removed while the export ran
                            }
                        }
                    });
                }
            }

            // Written after every folder, so the counts in it are final. The text is UTF-8 without
            // a byte order mark.
            var readme = zip.CreateEntry("README.txt");
            await using (var w = new StreamWriter(readme.Open(), new UTF8Encoding(false)))
                await w.WriteAsync((
                    $"Mailbox export — {account.EmailAddress}\r\n" +
                    $"Created {DateTime.Now:d MMMM yyyy HH:mm}\r\n\r\n" +
                    $"{messages:N0} messages in {folders.Count} folders, one .mbox file per folder.\r\n" +
                    "Open them in Thunderbird (ImportExportTools NG), Apple Mail (File > Import Mailboxes) or any program that reads mbox.\r\n" +
                    (skipped > 0 ? $"\r\n{skipped} message(s) were removed from the server during the export and are not included.\r\n" : "")).AsMemory(), ct);

            _logger.LogInformation($"[MailboxExport] {messages} messages from {folders.Count} folders");
            // Folders counts every listed folder, including NoSelect ones that produced empty
            // entries.
            return new Result(folders.Count, messages, skipped);
        }

        private static string SafePath(string path)
        {
            var illegal = Path.GetInvalidFileNameChars().Concat([':', '*', '?', '"', '<', '>', '|', '\\']).ToHashSet();
            // Splits on '/' and '.', so "INBOX.Sent" becomes the nested entry "INBOX/Sent".
            // Characters not allowed in names become '_', and empty segments are dropped.
            var parts = path.Split(['/', '.'], StringSplitOptions.RemoveEmptyEntries)
                .Select(p => new string(p.Select(ch => illegal.Contains(ch) || char.IsControl(ch) ? '_' : ch).ToArray()).Trim())
                .Where(p => p.Length > 0);
            var joined = string.Join('/', parts);
            return joined.Length == 0 ? "folder" : joined;
        }

        private static string Unique(string name, HashSet<string> used)
        {
            var candidate = name;
            // "Inbox.mbox" already taken gives "Inbox (2).mbox", then "Inbox (3).mbox". SafePath
            // removes every '.', so ".mbox" occurs only as the suffix.
            for (int n = 2; !used.Add(candidate); n++)
                candidate = name.Replace(".mbox", $" ({n}).mbox");
            return candidate;
        }

        public sealed record Result(int Folders, int Messages, int Skipped);
    }
}
