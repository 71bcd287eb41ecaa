/*
 * Exercises the settings screen against the local mail server on 127.0.0.1. It covers adding a
 * second account, switching to it, making it the default and removing both accounts. It also
 * covers exporting a mailbox to a zip of mbox files and keeping preferences across a reload of the
 * settings file. Each test starts a Desk, then wires view models and services by hand in the order
 * the app uses. AnsweringUi serves as dialogs, file saver and dispatcher at once: it answers yes,
 * runs actions inline, and records every message and saved file for the asserts.
 */
using System.Collections.Specialized;
using System.IO.Compression;
using System.Reflection;
using AlveNix.Core.Factories;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Services;
using AlveNix.Core.ViewModels;
using CommunityToolkit.Mvvm.Input;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace AlveNix.Tests;

/// <summary>Jobs on the settings screen: a second account, the mailbox export and the preferences kept across a restart.</summary>
public partial class ViewModelJobsTests
{
    /// <summary>
    /// The second mailbox's login on the local server. AddColleagueAsync and
    /// DeliverToColleagueAsync both use it.
    /// </summary>
    private const string Colleague = "shared@alvenix.test", ColleaguePassword = "shared-pass";

    // ---- switch, set the default, remove an account ---------------------------------------------

    [Fact]
    public async Task SecondAccount_IsSwitchedTo_MadeDefault_AndRemovingBothLeavesNoAccountOnDisk()
    {
        // The message is appended straight over IMAP before the desk starts, so the colleague's
        // Inbox already holds it when it is synced.
        var subject = await DeliverToColleagueAsync("Shared rota", "The rota for next week is attached.");
        await using var desk = await Desk.StartAsync();
        var tester = desk.Account!;
        await AddColleagueAsync(desk);
        // A newly added account is not the default; the first account keeps that role.
        var colleague = Assert.Single(desk.Accounts.Accounts, a => a.EmailAddress == Colleague);
        Assert.False(colleague.IsDefault);

        // As MainViewModel.SwitchAccountAsync, once the account's Inbox was synced: its folders and its Inbox shown.
        var service = desk.Accounts.GetServiceForAccount(colleague.Id)!;
        // The account's folders are fetched from the server and stored first. Its Inbox is then
        // synced, and the folder tree and message list load from the store.
        await desk.Store.SaveFoldersAsync(await service.GetFoldersAsync(), colleague.Id);
        await desk.Sync.SynchronizeFolderAsync(colleague.Id, "INBOX", false);
        desk.Accounts.ActiveAccountId = colleague.Id;
        await desk.Folders.LoadFoldersForAccountAsync(colleague.Id);
        await desk.List.LoadEmailsForFolder("INBOX", colleague.Id);
        Assert.Contains(desk.Folders.AccountNodes, n => n.AccountId == colleague.Id);
        Assert.Contains(desk.List.Emails, e => e.Subject == subject);
        // Every listed message belongs to the colleague, so the list didn't mix in the first
        // account's mail.
        Assert.All(desk.List.Emails, e => Assert.Equal(colleague.Id, e.AccountId));

        desk.Settings.SetDefaultAccountCommand.Execute(colleague);
        Assert.False(tester.IsDefault);
        // A fresh account manager reads from disk, which shows the default change was saved and
        // not only set in memory.
        var reloaded = desk.NewAccountManager();
        await reloaded.LoadAccountsAsync();
        Assert.Equal(Colleague, reloaded.GetDefaultAccount()?.EmailAddress);

        // Remove asks first; "No" keeps the account.
        await ((IAsyncRelayCommand)desk.Settings.RemoveAccountCommand).ExecuteAsync(colleague);
        Assert.Equal(2, desk.Accounts.Accounts.Count);

        // Answered "Yes": gone with its local mail; the default falls back to the other (MainViewModel switches to it).
        var removals = new List<int>();
        // Records the remaining count after each removal. The final [1, 0] then shows exactly two
        // removals, in order.
        desk.Accounts.Accounts.CollectionChanged += (_, e) => { if (e.Action == NotifyCollectionChangedAction.Remove) removals.Add(desk.Accounts.Accounts.Count); };
        // A second settings screen over the same accounts, with dialogs that answer yes.
        var settings = NewSettings(desk, new AnsweringUi());
        await ((IAsyncRelayCommand)settings.RemoveAccountCommand).ExecuteAsync(colleague);
        Assert.Same(tester, desk.Accounts.GetDefaultAccount());
        // The colleague's stored Inbox count is 0 after removal, so its local mail went with it.
        Assert.Equal(0, await desk.Store.GetEmailCountAsync("INBOX", colleague.Id));

        // The last one: the list MainViewModel watches is empty, so it opens Settings on Add New.
        await ((IAsyncRelayCommand)settings.RemoveAccountCommand).ExecuteAsync(tester);
        // 1 after the colleague is removed, 0 after the tester.
        Assert.Equal(new[] { 1, 0 }, removals);
        // A fresh manager finds no saved accounts on disk.
        Assert.False(desk.NewAccountManager().HasSavedAccounts());
    }

    // ---- export a mailbox -----------------------------------------------------------------------

    [Fact]
    public async Task ExportMailbox_SavesAZipOfMboxFiles_WithTheDeliveredMessage_AndDropsItsWorkingCopy()
    {
        // The body's second line begins with "From ", which the mbox format would otherwise read
        // as the start of a new message.
        var subject = await Mailbox.DeliverAsync("Export check", "First line.\nFrom the site office: all clear.");
        await using var desk = await Desk.StartAsync();
        var ui = new AnsweringUi();
        // As DesktopServices registers it and SettingsView's Export button runs it.
        var runner = new MailboxExportRunner(new MailboxExport(StandIn.Log), desk.Accounts, ui, ui, ui, StandIn.Log);

        // RunAsync hands a working file to the file service to save and reports through the
        // dialogs. AnsweringUi copies the file and records the suggested name, the source path and
        // the copy.
        await runner.RunAsync(desk.Account!);

        var (suggested, working, saved) = Assert.Single(ui.Saved);
        Assert.EndsWith(".zip", suggested);
        // The working file is deleted once saved; only the copy AnsweringUi made is left to open.
        Assert.False(File.Exists(working));
        // The message count may carry thousands separators, hence the commas allowed in the
        // pattern.
        Assert.Matches("^Saved [0-9,]+ messages from [0-9]+ folders\\.$", Assert.Single(ui.Messages).Text);
        using var zip = ZipFile.OpenRead(saved);
        Assert.Contains(zip.Entries, e => e.FullName == "README.txt");
        using var inbox = new StreamReader(Assert.Single(zip.Entries, e => e.FullName == "INBOX.mbox").Open());
        var mbox = await inbox.ReadToEndAsync();
        // The mbox starts with a From_ separator line naming MAILER-DAEMON as sender.
        Assert.StartsWith("From MAILER-DAEMON ", mbox);
        Assert.Contains("Subject: " + subject, mbox);
        // A body line that would read as a new message is quoted.
        Assert.Contains("\n>From the site office: all clear.", mbox);
        // IsExporting is back to false once RunAsync returns.
        Assert.False(desk.Account!.IsExporting);
    }

    // ---- settings kept across a restart ---------------------------------------------------------

    [Fact]
    public async Task UndoDelayAndSyncWindow_ChosenInSettings_AreReadBackAfterARestart()
    {
        // No account is needed, since only the settings store is under test.
        await using var desk = await Desk.StartAsync(addAccount: false);
        desk.Settings.UndoSendDelayIndex = 3; // 20 seconds
        desk.Settings.SyncWindowIndex = 3;    // last year
        try
        {
            // A restart: the settings file is read afresh and a new settings screen is built.
            typeof(UserSettingsStore).GetField("_data", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
            // With the static _data cleared by reflection, this new screen has to read the
            // settings file from disk.
            var after = NewSettings(desk, desk.Ui);
            Assert.Equal(3, after.UndoSendDelayIndex);
            // Undo-delay index 3 maps to 20 seconds.
            Assert.Equal(20, after.UndoSendSeconds);
            Assert.Equal(3, after.SyncWindowIndex);
            // Sync-window index 3 maps to 365 days.
            Assert.Equal(365, UserSettingsStore.GetSyncWindowDays());
        }
        finally
        {
            // Puts both indexes back to 1 so tests after this one don't start from the changed
            // values.
            desk.Settings.UndoSendDelayIndex = 1;
            desk.Settings.SyncWindowIndex = 1;
        }
    }

    // ---- helpers --------------------------------------------------------------------------------

    /// <summary>The settings screen as DesktopServices builds it, over the desk's accounts, with these dialogs.</summary>
    private static SettingsViewModel NewSettings(Desk desk, IDialogService dialogs) =>
        new(desk.Accounts, new ImapClientFactory(), dialogs, desk.Ui, StandIn.Log, desk.Identity,
            new PortalApiService(StandIn.Log, StandIn.Tokens), StandIn.Ui);

    /// <summary>The Add New form filled in for the colleague's mailbox and Connect Account pressed.</summary>
    private static async Task AddColleagueAsync(Desk desk)
    {
        desk.Settings.NewEmail = Colleague;
        desk.Settings.Password = ColleaguePassword;
        // The colleague's mailbox is on the same local server, with IMAP on port 1143 and SMTP on
        // port 1587.
        desk.Settings.ImapServer = desk.Settings.SmtpServer = "127.0.0.1";
        desk.Settings.ImapPortStr = "1143";
        desk.Settings.SmtpPortStr = "1587";
        await desk.Settings.AddAccount();
        // AddAccount reports failures through the desk's dialogs, so an empty error list means the
        // account connected.
        Assert.Empty(desk.Ui.Errors);
    }

    /// <summary>A message in the colleague's Inbox on dovecot.</summary>
    private static async Task<string> DeliverToColleagueAsync(string subject, string text)
    {
        // A six-character suffix from a new GUID keeps the subject unique, so later searches don't
        // match messages from earlier runs.
        subject += " " + Guid.NewGuid().ToString("N")[..6];
        var message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = text } };
        message.From.Add(new MailboxAddress("Test User", Me));
        message.To.Add(MailboxAddress.Parse(Colleague));
        using var client = new ImapClient();
        await client.ConnectAsync("127.0.0.1", 1143, SecureSocketOptions.None);
        await client.AuthenticateAsync(Colleague, ColleaguePassword);
        // Appending places the message directly in the Inbox, without an SMTP delivery.
        await client.Inbox.AppendAsync(message);
        await client.DisconnectAsync(true);
        return subject;
    }

    /// <summary>Dialogs answered "Yes" and a save dialog that keeps the file, both recorded.</summary>
    private sealed class AnsweringUi : IDialogService, IFileService, IDispatcherService
    {
        /// <summary>
        /// Every ShowMessage and ShowError call lands here as a title and text pair.
        /// </summary>
        public readonly List<(string Title, string Text)> Messages = new();
        public readonly List<(string Suggested, string Source, string SavedAs)> Saved = new();

        public void ShowMessage(string title, string message) => Messages.Add((title, message));
        public void ShowError(string title, string error) => Messages.Add((title, error));
        /// <summary>
        /// Every question answers yes, which lets RemoveAccount go through.
        /// </summary>
        public bool AskQuestion(string title, string question) => true;
        public Task<bool> AskQuestionAsync(string title, string message) => Task.FromResult(true);
        public Task<string?> GetInputAsync(string title, string prompt, string defaultValue = "") => Task.FromResult<string?>(null);
        public Task<DateTime?> PickDateTimeAsync(string title, DateTime defaultTime) => Task.FromResult<DateTime?>(null);
        public void ShowSignatureEditor() { }
        public string? ShowSaveFileDialog(string defaultFileName) => null;
        public Task<List<string>?> PickAttachmentFilesAsync() => Task.FromResult<List<string>?>(null);

        public string? PickFile() => null;
        public Task<string?> PickFileAsync() => Task.FromResult<string?>(null);
        public Task<string?> SaveBytesAsync(string suggestedFileName, byte[] bytes, string? mimeType = null) => Task.FromResult<string?>(null);
        /// <summary>
        /// Copies the source to a unique name under the test home and records all three paths. The
        /// test can then check that the source was removed and open the copy.
        /// </summary>
        public Task<string?> SaveFileAsync(string suggestedFileName, string sourcePath, string? mimeType = null)
        {
            var to = Path.Combine(TestSetup.Home, Guid.NewGuid().ToString("N") + "-" + suggestedFileName);
            File.Copy(sourcePath, to);
            Saved.Add((suggestedFileName, sourcePath, to));
            return Task.FromResult<string?>(to);
        }

        /// <summary>
        /// Actions run at once on the calling thread, so view-model updates are finished when an
        /// awaited call returns.
        /// </summary>
        public void Invoke(Action action) => action();
        public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
        public void ShowEmojiPicker() { }
        public void RefreshUI() { }
        public void EnableCollectionSynchronization(System.Collections.IEnumerable collection, object lockObject) { }
    }
}
