using AlveNix.Core.Factories;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Services;
using AlveNix.Core.ViewModels;
using CommunityToolkit.Mvvm.Input;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace AlveNix.Tests;

/// <summary>
/// The message list's bulk bar and the shared-mailbox check, wired as DesktopServices puts them
/// together, against the mail stand-in (dovecot) and the company stand-in.
/// </summary>
public class MailListJobsTests
{
    /// <summary>
    /// Same login as MailWorld, with the ports fixed here rather than read from the environment.
    /// </summary>
    private const string Me = "tester@alvenix.test", MyPassword = "tester-pass";

    private static EmailAccount Tester() => new()
    {
        EmailAddress = Me, Password = MyPassword,
        ImapServer = "127.0.0.1", ImapPort = 1143, SmtpServer = "127.0.0.1", SmtpPort = 1587,
    };

    [Fact]
    public async Task BulkBar_MoveToANewFolder_CreatesItOnTheServer_AndMovesTheTickedMail()
    {
        // Random suffixes keep the subject and the new folder name distinct per run.
        var subject = "Bulk move " + Guid.NewGuid().ToString("N")[..6];
        var folderName = "Moved" + Guid.NewGuid().ToString("N")[..6];
        // Appended directly over IMAP, not through the app.
        using (var client = await ConnectAsync())
        {
            var message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = "Tick me." } };
            message.From.Add(MailboxAddress.Parse(Me));
            message.To.Add(MailboxAddress.Parse(Me));
            await client.Inbox.AppendAsync(message);
        }

        var log = StandIn.Log;
        // InputAnswer is what the new-folder name prompt receives.
        var ui = new ViewModelJobsTests.TestUi { InputAnswer = folderName };
        var folder = Path.Combine(TestSetup.Home, "list-" + Guid.NewGuid().ToString("N"));
        // No key store is passed here, unlike MailWorld.
        var store = new LiteDbDataStore(log, null, Path.Combine(folder, "mail-cache.db"));
        await store.InitializeAsync();
        try
        {
            var accounts = new AccountManagerService(new ImapClientFactory(), log, store, null, folder);
            Assert.True(accounts.AddAccount(Tester()));
            var account = accounts.Accounts.Single();
            var service = accounts.GetServiceForAccount(account.Id)!;
            // The server's folder list is saved before the sync and the move need it.
            await store.SaveFoldersAsync(await service.GetFoldersAsync(), account.Id);
            await new EmailSyncService(accounts, store, log).SynchronizeFolderAsync(account.Id, "INBOX", false);

            var identity = StandIn.SignedIn();
            var ai = new AiAssistantService(accounts, identity, log, StandIn.Tokens);
            var ml = new MlEngineApiService(accounts, identity, log, StandIn.Tokens);
            // The pane and the list share one test UI for dialogs and input, so its Errors collect
            // from both.
            var pane = new ReadingPaneViewModel(ai, store, ui, ui, ml, accounts, null, log);
            var list = new EmailListViewModel(store, accounts, ui, ui, log, new BackgroundJobManager(log), pane, null, ml);
            await list.LoadEmailsForFolder("INBOX", account.Id);

            // The row's box is ticked, then the bulk bar's Move to → New folder.
            Assert.Single(list.Emails, e => e.Subject == subject).IsChecked = true;
            ((IRelayCommand)list.CheckedChangedCommand).Execute(null);
            Assert.True(list.HasSelection);
            // Prompts for the name through the test UI, creates the folder and moves the ticked
            // mail into it.
            await ((IAsyncRelayCommand)list.CreateFolderCommand).ExecuteAsync(null);

            Assert.Empty(ui.Errors);
            // Counted on the server, so the move is proven there and not just in the local list.
            Assert.Equal(0, await CountAsync("INBOX", subject));
            Assert.Equal(1, await CountAsync(folderName, subject));
            Assert.Contains(await store.GetFoldersAsync(account.Id), f => f.Name == folderName);
        }
        finally
        {
            (store as IDisposable)?.Dispose();
        }
    }

    [Fact]
    public async Task SharedMailboxCheck_BeforeTheSavedAccountsAreRead_KeepsThem()
    {
        // Clears the portal's shared-mailbox grants before this test adds its own.
        await StandIn.ResetAsync();
        var log = StandIn.Log;
        var folder = Path.Combine(TestSetup.Home, "shared-" + Guid.NewGuid().ToString("N"));
        var store = new LiteDbDataStore(log, null, Path.Combine(folder, "mail-cache.db"));
        await store.InitializeAsync();
        try
        {
            // A personal account saved on an earlier run.
            Assert.True(new AccountManagerService(new ImapClientFactory(), log, store, null, folder).AddAccount(Tester()));
            // Grants the test user a shared mailbox on the portal.
            await StandIn.PostAsync("/_test/shared-mailboxes", new
            {
                id = "support1", address = "shared@alvenix.test", displayName = "Support",
                imapHost = "127.0.0.1", imapPort = 1143, smtpHost = "127.0.0.1", smtpPort = 1587,
                username = "shared@alvenix.test", password = "shared-pass",
            });

            // The app starts: the shared-mailbox check runs on a list nobody has read yet.
            var accounts = new AccountManagerService(new ImapClientFactory(), log, store, null, folder);
            // The refresh runs before LoadAccountsAsync and reports one mailbox added.
            var shared = new SharedMailboxService(StandIn.SignedIn(), accounts, log, StandIn.Tokens);
            Assert.Equal(1, await shared.RefreshAsync());

            // The earlier saved account must survive and stay first, ahead of the shared one.
            Assert.Equal(new[] { Me, "shared@alvenix.test" }, accounts.Accounts.Select(a => a.EmailAddress));
            var reloaded = new AccountManagerService(new ImapClientFactory(), log, store, null, folder);
            await reloaded.LoadAccountsAsync();
            Assert.Equal(new[] { Me, "shared@alvenix.test" }, reloaded.Accounts.Select(a => a.EmailAddress));
            // The shared mailbox is persisted together with its portal id.
            Assert.Equal("support1", reloaded.Accounts[1].SharedMailboxId);

            // A reply sent from the shared mailbox is reported, and the reader shows who replied.
            var mailbox = accounts.Accounts[1];
            // The reply is recorded against the message it answers, keyed by InReplyTo.
            await shared.ReportReplyAsync(new EmailMessage { AccountId = mailbox.Id, InReplyTo = "<ask-7@example.net>" });
            var reply = await shared.GetReplyAsync(mailbox, "<ask-7@example.net>");
            Assert.StartsWith("Replied by Test User", SharedMailboxService.Describe(reply!));

            // The grant taken back on the portal: the mailbox goes from this device.
            using (var http = new HttpClient()) (await http.DeleteAsync(StandIn.BaseUrl + "/_test/shared-mailboxes/support1")).EnsureSuccessStatusCode();
            // Run after the grant is deleted on the portal, the refresh removes the mailbox from
            // this device.
            await shared.RefreshAsync();
            Assert.Equal(new[] { Me }, accounts.Accounts.Select(a => a.EmailAddress));

            // A saved list that can't be read is not written over by an account added afterwards.
            var file = Directory.GetFiles(folder, "accounts.json", SearchOption.AllDirectories).Single();
            File.WriteAllText(file, "{ not json");
            var unread = new AccountManagerService(new ImapClientFactory(), log, store, null, folder);
            await unread.LoadAccountsAsync();
            // With an unreadable saved list, AddAccount refuses, and the file keeps its broken
            // text.
            Assert.False(unread.AddAccount(Tester()));
            Assert.Equal("{ not json", File.ReadAllText(file));
        }
        finally
        {
            (store as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// The caller disposes the returned client.
    /// </summary>
    private static async Task<ImapClient> ConnectAsync()
    {
        var client = new ImapClient();
        await client.ConnectAsync("127.0.0.1", 1143, SecureSocketOptions.None);
        await client.AuthenticateAsync(Me, MyPassword);
        return client;
    }

    /// <summary>
    /// Opened read-only and counted by subject match.
    /// </summary>
    private static async Task<int> CountAsync(string folderName, string subject)
    {
        using var client = await ConnectAsync();
        var f = await client.GetFolderAsync(folderName);
        await f.OpenAsync(FolderAccess.ReadOnly);
        return (await f.SearchAsync(SearchQuery.SubjectContains(subject))).Count;
    }
}
