/*
 * Runs one account's export from start to finish. It asks for confirmation, writes the ZIP to a
 * temporary path through MailboxExport, then passes that file to the file service for saving.
 * Progress text reaches account.ExportStatus through the dispatcher. The finally block clears the
 * status and deletes the temporary file, whether the export succeeds, fails or is not saved.
 */
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Services;

namespace AlveNix.Core.Services
{
    /// <summary>
    /// Shows the export's progress beside the mailbox, runs the export off the UI
    /// thread and offers the finished file for saving — and cleans its
    /// working copy up whatever happens.
    /// </summary>
    public class MailboxExportRunner
    {
        private MailboxExport _export;
        private AccountManagerService _accounts;
        private IFileService _files;
        private IDialogService _dialogs;
        private IDispatcherService _dispatcher;
        private ILoggerService _logger;

        public MailboxExportRunner(
            MailboxExport export,
            AccountManagerService accounts,
            IFileService files,
            IDialogService dialogs,
            IDispatcherService dispatcher,
            ILoggerService logger)
        {
            _export = export;
            _accounts = accounts;
            _files = files;
            _dialogs = dialogs;
            _dispatcher = dispatcher;
            _logger = logger;
        }

        public async Task RunAsync(EmailAccount account)
        {
            // Returns at once if the account already reports an export in progress.
            if (account.IsExporting)
                return;

            var proceed = await _dialogs.AskQuestionAsync("Export mailbox",
                $"Save every folder of {account.EmailAddress} as .mbox files in one ZIP?\n\nA large mailbox can take a long time; you can keep using the app meanwhile. The file opens in Thunderbird, Apple Mail and most mail programs.");
            if (!proceed)
                return;

            // The file is named from the account address plus the current date, inside a new
            // temporary folder.
            var temp = Path.Combine(TempMailFiles.NewFolder(),
                DownloadMark.CleanName(account.EmailAddress, "mailbox") + $" mailbox {DateTime.Now:yyyy-MM-dd}.zip");
            // Every status change goes through _dispatcher.Invoke, whichever thread reports
            // progress.
            var progress = new Progress<string>(text => _dispatcher.Invoke(() => account.ExportStatus = text));
            _dispatcher.Invoke(() => account.ExportStatus = "Starting the export…");

            try
            {
                // Task.Run keeps the export off the calling thread. CancellationToken.None means
                // nothing here can stop the export once it starts.
                var result = await Task.Run(() =>
                    _export.ExportAsync(_accounts.GetServiceForAccount(account.Id), account, temp, progress, CancellationToken.None));

                _dispatcher.Invoke(() => account.ExportStatus = "Choose where to save it…");
                // The confirmation message appears only when SaveFileAsync returns a non-null
                // result.
                if (await _files.SaveFileAsync(Path.GetFileName(temp), temp, "application/zip") != null)
                    _dialogs.ShowMessage("Export mailbox", $"Saved {result.Messages:N0} messages from {result.Folders} folders." +
                        (result.Skipped > 0 ? $" {result.Skipped} were removed from the server during the export." : ""));
            }
            catch (InvalidOperationException ex)
            {
                // Catches the non-IMAP case thrown by ExportAsync, whose text is written for the
                // user.
                _dialogs.ShowMessage("Export mailbox", ex.Message);
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged. Every other failure gets the same
                // lost-connection message.
                _logger.LogWarning($"[MailboxExport] failed ({ex.GetType().Name})");
                _dialogs.ShowMessage("Export mailbox", "The export stopped before it finished — the connection to the mail server was lost. Try again.");
            }
            finally
            {
                _dispatcher.Invoke(() => account.ExportStatus = string.Empty);
                // Errors from the delete are swallowed so that cleanup can't replace the outcome
                // already shown.
                try { File.Delete(temp); } catch { }
            }
        }
    }
}
