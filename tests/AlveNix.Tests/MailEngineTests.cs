/*
 * Runs the mail engine end to end against a local IMAP/SMTP server on 127.0.0.1. Each test builds
 * a MailWorld, which holds a LiteDB store, an AccountManagerService and an EmailSyncService in a
 * folder of its own, adds the test user's account and syncs its Inbox. Messages are appended
 * straight over IMAP, then found again by syncing a folder and matching a stored row's exact
 * subject; Unique keeps those subjects distinct, since every test signs in as the same server
 * user. MailWorld swaps the process-wide credential protector when built and restores it in
 * DisposeAsync, so each world must be disposed.
 */
using System.Security.Cryptography;
using AlveNix.Core.Factories;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Security;
using AlveNix.Core.Services;
using AlveNix.Core.ViewModels;
using CommunityToolkit.Mvvm.Input;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace AlveNix.Tests;

/// <summary>
/// The mail jobs through Core's engine, wired as DesktopServices wires it, against the IMAP/SMTP
/// stand-in (stubs/mailserver, started before the tests). Every test has its own store and
/// account and works only on messages with its own unique subject.
/// </summary>
public class MailEngineTests
{
    [Fact]
    public async Task AddAccount_KeepsThePasswordEncrypted_AndSignsInAfterARestart()
    {
        // Built with new MailWorld() rather than OpenAsync, so no account exists yet and nothing
        // has been synced; the constructor has already installed a required AES-GCM protector.
        await using var mail = new MailWorld();
        var account = MailWorld.NewAccount();

        Assert.True(mail.Accounts.AddAccount(account));

        // AddAccount is expected to clear the plain Password and keep only the prefixed ciphertext
        // on the account.
        Assert.Empty(account.Password);
        Assert.StartsWith(AesGcmCredentialProtector.Prefix, account.EncryptedPassword);
        var saved = await File.ReadAllTextAsync(Path.Combine(mail.Folder, "accounts", "accounts.json"));
        // The raw password text must not appear anywhere in the saved accounts.json.
        Assert.DoesNotContain(MailWorld.Password, saved);

        // The next start reads the account back and signs in with the decrypted password.
        var restarted = new AccountManagerService(new ImapClientFactory(), StandIn.Log, mail.Data, null, mail.Folder);
        // This second manager over the same folder and store stands for the next launch;
        // LoadAccountsAsync is what reads accounts.json back into it.
        await restarted.LoadAccountsAsync();
        var loaded = Assert.Single(restarted.Accounts);
        // The ciphertext comes back unchanged, and MailWorld's protector is still installed, so it
        // can be decrypted at connect time.
        Assert.Equal(account.EncryptedPassword, loaded.EncryptedPassword);
        // The test disposes this service itself because MailWorld.DisposeAsync only walks the
        // accounts of its own manager, not of the restarted one.
        var service = (ImapEmailService)restarted.GetServiceForAccount(loaded.Id)!;
        await using (service)
        {
            // Connecting succeeds only if the stored password decrypts to the real one; the Junk
            // lookup then proves the session works.
            await service.ConnectAsync();
            Assert.True(service.IsConnected);
            Assert.Equal("Junk", await service.GetJunkFolderAsync());
        }
    }

    [Fact]
    public async Task SyncAndRead_AnArrivedMessageIsListed_AndItsBodyIsFetchedAndKept()
    {
        // OpenAsync has already run its first Inbox sync, before this test's message exists.
        await using var mail = await MailWorld.OpenAsync();
        var subject = MailWorld.Unique("Site visit");
        await MailWorld.ArriveAsync("Ravi Kumar <ravi@example.net>", subject, "The site visit is on Tuesday at nine.");

        // At least one rather than exactly one, because other tests append to the same server
        // Inbox between syncs.
        Assert.True(await mail.Sync.SynchronizeFolderAsync(mail.Account.Id, "INBOX", false) >= 1);
        // sync: false reads only the local store, so finding the row proves the sync above stored
        // it.
        var row = await mail.FindAsync("INBOX", subject, sync: false);
        Assert.NotNull(row);
        Assert.Contains("ravi@example.net", row!.From);
        // ArriveAsync appends with MessageFlags.None, so the row is expected to be unread.
        Assert.False(row.IsRead);

        // Opening it, as the reading pane does: fetched from the server once, then kept.
        var (body, attachments) = await mail.Service.GetEmailBodyAsync("INBOX", row.Uid);
        Assert.Contains("Tuesday at nine", body);
        // The test writes the body into the store itself, as the reading pane does; the next two
        // reads then come from the store alone.
        await mail.Data.UpdateEmailBodyAsync(mail.Account.Id, "INBOX", row.Uid, body, attachments);
        Assert.Contains("Tuesday at nine", await mail.Data.GetEmailBodyAsync(mail.Account.Id, "INBOX", row.Uid));
        Assert.True((await mail.Data.GetEmailByIdAsync(row.Id))!.IsBodyDownloaded);
    }

    [Fact]
    public async Task SyncWindow_AFirstSyncKeepsTheWindowsMail_AndOlderMailIsFoundOnTheServer()
    {
        // Both messages are appended before OpenAsync, so its first sync decides which of them
        // fall inside the window.
        var old = MailWorld.Unique("Quarry lease 2020");
        // The InternalDate is set far in the past, well outside a 90-day window, so the first sync
        // skips it.
        await MailWorld.ArriveAsync("Quarry <quarry@example.net>", old, new TextPart("plain") { Text = "The lease." },
            new DateTimeOffset(2020, 2, 3, 10, 0, 0, TimeSpan.Zero));
        var recent = MailWorld.Unique("Quarry visit");
        await MailWorld.ArriveAsync("Quarry <quarry@example.net>", recent, "The visit.");

        // The window is the Settings default of 90 days.
        await using var mail = await MailWorld.OpenAsync();

        Assert.NotNull(await mail.FindAsync("INBOX", recent, sync: false));
        Assert.Null(await mail.FindAsync("INBOX", old, sync: false));
        // A SearchService given the account manager also asks the server; its server hits are
        // titled with the folder appended, here " · Inbox".
        var onServer = await new SearchService(mail.Data, StandIn.Log, null, mail.Accounts).SearchAsync(old, mail.Account.Id);
        Assert.Contains(onServer, r => r.Title == old + " · Inbox");
    }

    [Fact]
    public async Task Invitation_ItsCalendarPartReachesTheReadingPaneAsTheInviteToAddToTheCalendar()
    {
        await using var mail = await MailWorld.OpenAsync();
        var subject = MailWorld.Unique("Planning");
        // The event UID includes the unique subject with spaces turned to dashes, so each run's
        // invite is distinct; DTSTART and DTEND are UTC times.
        var ics = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nMETHOD:REQUEST\r\nBEGIN:VEVENT\r\nUID:engine-" + subject.Replace(' ', '-') +
                  "\r\nDTSTART:20300105T140000Z\r\nDTEND:20300105T150000Z\r\nSUMMARY:" + subject +
                  "\r\nORGANIZER:mailto:olga@example.net\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        var calendar = new TextPart("calendar") { Text = ics };
        // The method parameter on the calendar part's Content-Type matches the METHOD line inside
        // the calendar text.
        calendar.ContentType.Parameters.Add("method", "REQUEST");
        // Plain text and calendar go as alternatives, so the calendar part is not an attachment.
        await MailWorld.ArriveAsync("Olga <olga@example.net>", subject,
            new MultipartAlternative { new TextPart("plain") { Text = "You are invited." }, calendar });

        // The default sync: true syncs the Inbox before the lookup.
        var row = await mail.FindAsync("INBOX", subject);
        var (body, _) = await mail.Service.GetEmailBodyAsync("INBOX", row!.Uid);

        // ExtractMarker takes the invite out of the returned body text and Parse reads the event
        // back from it.
        var invite = AlveNix.Core.Helper.IcsInvite.Parse(AlveNix.Core.Helper.IcsInvite.ExtractMarker(body));
        Assert.Equal(subject, invite.Summary);
        // DTSTART 20300105T140000Z is 5 January 2030 at 14:00 UTC.
        Assert.Equal(new DateTime(2030, 1, 5, 14, 0, 0, DateTimeKind.Utc), invite.StartUtc);
    }

    [Fact]
    public async Task Search_FromTermFindsTheSendersMail_AndAnExcludedWordDropsIt()
    {
        await using var mail = await MailWorld.OpenAsync();
        // A random sender local part, so the from: term matches only this test's mail.
        var sender = "quill-" + Guid.NewGuid().ToString("N")[..8];
        var subject = MailWorld.Unique("Pumpkin order");
        await MailWorld.ArriveAsync($"Quill Supplies <{sender}@example.net>", subject, "Forty pumpkins for the fair.");
        await mail.Sync.SynchronizeFolderAsync(mail.Account.Id, "INBOX", false);
        var search = new SearchService(mail.Data, StandIn.Log, new SemanticSearchService(mail.Data, StandIn.Log));

        // from: and in: are query operators; in:inbox limits the local search to the Inbox.
        var found = await search.SearchAsync($"from:{sender} in:inbox", mail.Account.Id);

        // The results can hold header rows, so exactly one non-header row is expected.
        var hit = Assert.Single(found, r => !r.IsHeader);
        Assert.Equal("Email", hit.Type);
        Assert.Equal(subject, hit.Title);
        // The subject says "Pumpkin" and the body says "pumpkins", so an empty result means the
        // excluded word drops the message regardless of case, with no header row left behind.
        Assert.Empty(await search.SearchAsync($"from:{sender} -pumpkin", mail.Account.Id));

        // Mail the sync hasn't brought down is found on the server, under its status line; the
        // synced message is not listed twice.
        var late = MailWorld.Unique("Pumpkin invoice");
        // Appended with no sync afterwards, so only the server has it.
        await MailWorld.ArriveAsync($"Quill Supplies <{sender}@example.net>", late, "Pay for forty pumpkins.");
        // A bare sender term searched with server lookup enabled.
        var withServer = await new SearchService(mail.Data, StandIn.Log, null, mail.Accounts).SearchAsync(sender, mail.Account.Id);
        // SkipWhile drops every row before the server section's status line; the remainder should
        // hold exactly one non-header row, the late message.
        var rows = withServer.SkipWhile(r => r.Title != "Found 1 more on the server.").ToList();
        Assert.Equal($"{late} · Inbox", Assert.Single(rows, r => !r.IsHeader).Title);
        // The synced message is listed once, under its plain subject, and not repeated as a server
        // hit.
        Assert.Single(withServer, r => r.Title == subject);
    }

    [Fact]
    public async Task MoveAndDelete_TheMessageLeavesTheInboxForArchive_IsDeletedToTrash_AndIsGoneWhenDeletedThere()
    {
        await using var mail = await MailWorld.OpenAsync();
        var subject = MailWorld.Unique("Old newsletter");
        await MailWorld.ArriveAsync("News <news@example.org>", subject, "Nothing new.");
        var row = (await mail.FindAsync("INBOX", subject))!;

        // Move, as the message list does: on the server, then the local row goes.
        await mail.Service.MoveMessageAsync(row.Uid, "INBOX", "Archive");
        await mail.Data.DeleteEmailsByIdAsync(new[] { row.Id });
        // FindAsync re-syncs the Inbox here, so this proves the server no longer has it there.
        Assert.Null(await mail.FindAsync("INBOX", subject));
        // Syncing Archive brings the message down with a new row and UID for that folder.
        var archived = await mail.FindAsync("Archive", subject);
        Assert.NotNull(archived);

        // Delete: marked locally first, then moved to the server's Trash.
        await mail.Data.UpdateDeletedStatusAsync(new[] { archived!.Id }, true);
        // Deleting from Archive is expected to move the message to Trash, which the Trash lookup
        // below confirms.
        await mail.Service.DeleteMessageAsync("Archive", archived.Uid);
        await mail.Data.DeleteEmailsByIdAsync(new[] { archived.Id });
        // The old UID must be gone from Archive's server list.
        Assert.DoesNotContain(archived.Uid, await mail.Service.GetAllEmailUidsAsync("Archive"));
        Assert.Null(await mail.FindAsync("Archive", subject));
        var trashed = await mail.FindAsync("Trash", subject);
        Assert.NotNull(trashed);

        // Deleted inside Trash, it is gone for good.
        await mail.Service.DeleteMessageAsync("Trash", trashed!.Uid);
        Assert.DoesNotContain(trashed.Uid, await mail.Service.GetAllEmailUidsAsync("Trash"));
    }

    [Fact]
    public async Task ServerSearch_AnInTermLeavesOutTheServersHitsInOtherFolders()
    {
        await using var mail = await MailWorld.OpenAsync();
        var subject = MailWorld.Unique("Walrus feeding");
        await MailWorld.ArriveAsync("Zoo <zoo@example.org>", subject, "Fish at noon.");
        var row = (await mail.FindAsync("INBOX", subject))!;
        // Moved on the server and its local row dropped; Archive is never synced, so only the
        // server knows the message is there.
        await mail.Service.MoveMessageAsync(row.Uid, "INBOX", "Archive");
        await mail.Data.DeleteEmailsByIdAsync(new[] { row.Id });
        var search = new SearchService(mail.Data, StandIn.Log, null, mail.Accounts);

        // Without an in: term, the server hit in Archive is listed under its folder.
        Assert.Contains(await search.SearchAsync(subject, mail.Account.Id), r => r.Title == subject + " · Archive");
        // With in:inbox, the same server hit in Archive must be left out.
        Assert.DoesNotContain(await search.SearchAsync(subject + " in:inbox", mail.Account.Id), r => r.Title == subject + " · Archive");
    }

    [Fact]
    public async Task Send_RefusedWhileReadOnly_ThenOncePaidItLeavesAfterTheUndoWindowAndArrives()
    {
        await using var mail = await MailWorld.OpenAsync();
        // Resets the portal's state, which the first send below expects to be read-only.
        await StandIn.ResetAsync();
        var (identity, recheck, portal) = StandIn.Access();
        // The recheck loads the current access level into the identity before the first send.
        await recheck.RecheckNowAsync();
        var dialogs = new ComposerDialogs();
        var settings = new SettingsViewModel(mail.Accounts, new ImapClientFactory(), dialogs, StandIn.Ui, StandIn.Log, identity, portal)
        {
            UndoSendDelayIndex = 1, // 5 seconds
        };
        var undo = new UndoSendService(mail.Data, StandIn.Log);
        var smtp = new SmtpService();
        // The outbox only delivers while started, so it is stopped in the finally block even when
        // an assertion fails.
        var outbox = new EmailOutboxService(mail.Data, mail.Accounts, smtp, StandIn.Log, undo);
        outbox.Start();
        var subject = MailWorld.Unique("Quote for the roof");
        var compose = new ComposeViewModel(mail.Data, mail.Service,
            new AiAssistantService(mail.Accounts, identity, StandIn.Log), new SignatureService(Path.Combine(mail.Folder, "signatures")),
            dialogs, smtp, mail.Account, new BackgroundJobManager(StandIn.Log), dialogs, StandIn.Ui, settings,
            new MlEngineApiService(mail.Accounts, identity, StandIn.Log), new DirectoryApiService(mail.Accounts, StandIn.Log),
            undo, identitySession: identity)
        {
            // The message is sent to the test user's own address, so it arrives in the same Inbox.
            To = MailWorld.Address,
            Subject = subject,
            Body = "<p>The roof quote is attached in spirit.</p>",
        };
        // Cast to IAsyncRelayCommand so ExecuteAsync can be awaited until the send attempt
        // finishes.
        var send = (IAsyncRelayCommand)compose.SendEmailCommand;

        try
        {
            await send.ExecuteAsync(null);
            // The refusal is expected to surface as an error dialog with this title, and nothing
            // must be queued for undo.
            Assert.Equal("Sending is paused", dialogs.LastErrorTitle);
            Assert.False(undo.HasPending);

            // Raises the access level on the portal; the identity only learns of it after the
            // recheck that follows.
            await StandIn.PostAsync("/_test/access-level", new { level = "Full" });
            await recheck.RecheckNowAsync();
            Assert.True(identity.CanSendMail);
            // Cleared so that the next assertion sees only errors from the second send.
            dialogs.LastErrorTitle = null;
            await send.ExecuteAsync(null);

            Assert.Null(dialogs.LastErrorTitle);
            // During the undo window the queued message is held as undo.Current.
            Assert.Equal(subject, undo.Current?.Subject);
            // Forty seconds covers the five-second undo delay plus outbox delivery and the polling
            // syncs.
            var arrived = await mail.WaitForAsync("INBOX", subject, TimeSpan.FromSeconds(40));
            Assert.Contains(MailWorld.Address, arrived.From);
            // A copy is also expected in Sent.
            await mail.WaitForAsync("Sent", subject, TimeSpan.FromSeconds(10));
        }
        finally
        {
            await outbox.StopAsync();
        }
    }

    /// <summary>Answers the composer's dialogs without a UI, noting the last error it was shown.</summary>
    private sealed class ComposerDialogs : IDialogService, IFileService
    {
        /// <summary>
        /// Settable so the test can clear it between sends.
        /// </summary>
        public string? LastErrorTitle { get; set; }

        public void ShowError(string title, string error) => LastErrorTitle = title;
        public void ShowMessage(string title, string message) { }
        /// <summary>
        /// Every question is answered yes, so confirmations never block a send.
        /// </summary>
        public bool AskQuestion(string title, string question) => true;
        public Task<bool> AskQuestionAsync(string title, string message) => Task.FromResult(true);
        /// <summary>
        /// Inputs and pickers return null, which the composer receives as a cancelled choice.
        /// </summary>
        public Task<string?> GetInputAsync(string title, string prompt, string defaultValue = "") => Task.FromResult<string?>(null);
        public Task<DateTime?> PickDateTimeAsync(string title, DateTime defaultTime) => Task.FromResult<DateTime?>(null);
        public void ShowSignatureEditor() { }
        public string? ShowSaveFileDialog(string defaultFileName) => null;
        public Task<List<string>?> PickAttachmentFilesAsync() => Task.FromResult<List<string>?>(null);
        public string? PickFile() => null;
        public Task<string?> PickFileAsync() => Task.FromResult<string?>(null);
        public Task<string?> SaveBytesAsync(string suggestedFileName, byte[] bytes, string? mimeType = null) => Task.FromResult<string?>(null);
        public Task<string?> SaveFileAsync(string suggestedFileName, string sourcePath, string? mimeType = null) => Task.FromResult<string?>(null);
    }
}

/// <summary>
/// A fresh mail store and account manager for the stand-in's test user, built as DesktopServices
/// builds them; the password key is set as the app sets it at start and put back at the end.
/// </summary>
internal sealed class MailWorld : IAsyncDisposable
{
    /// <summary>
    /// The test user's login on the local mail server; ArriveAsync and the account both use it.
    /// </summary>
    public const string Address = "tester@alvenix.test", Password = "tester-pass";
    /// <summary>
    /// The ports come from IMAP_PORT and SMTP_PORT when set, otherwise 1143 and 1587; a value that
    /// isn't a number makes int.Parse throw.
    /// </summary>
    private static readonly int ImapPort = int.Parse(Environment.GetEnvironmentVariable("IMAP_PORT") ?? "1143");
    private static readonly int SmtpPort = int.Parse(Environment.GetEnvironmentVariable("SMTP_PORT") ?? "1587");

    /// <summary>
    /// Field initializers run before the constructor body, so these capture the process-wide
    /// settings before they are replaced.
    /// </summary>
    private readonly ICredentialProtector? _savedProtector = SecureCredentialHelper.Protector;
    private readonly bool _savedRequire = SecureCredentialHelper.RequireProtector;

    /// <summary>
    /// A fresh folder per world under the test home, holding the store, the accounts file and
    /// signatures.
    /// </summary>
    public string Folder { get; } = Path.Combine(TestSetup.Home, "mail-" + Guid.NewGuid().ToString("N"));
    public LiteDbDataStore Data { get; }
    public AccountManagerService Accounts { get; }
    public EmailSyncService Sync { get; }
    public EmailAccount Account { get; private set; } = null!;
    /// <summary>
    /// Looked up on each access; the null-forgiving operator assumes Account has been added.
    /// </summary>
    public IEmailService Service => Accounts.GetServiceForAccount(Account.Id)!;

    public MailWorld()
    {
        // A random 32-byte key for each world, so anything encrypted here can only be decrypted
        // while this protector is installed.
        SecureCredentialHelper.Protector = new AesGcmCredentialProtector(RandomNumberGenerator.GetBytes(32));
        SecureCredentialHelper.RequireProtector = true;
        Directory.CreateDirectory(Folder);
        // The store's own key is kept in MemoryCacheKeys for the life of the world.
        Data = new LiteDbDataStore(StandIn.Log, new MemoryCacheKeys(), Path.Combine(Folder, "mail.db"));
        Accounts = new AccountManagerService(new ImapClientFactory(), StandIn.Log, Data, null, Folder);
        Sync = new EmailSyncService(Accounts, Data, StandIn.Log);
    }

    /// <summary>With the test user's account added and its Inbox synced once.</summary>
    public static async Task<MailWorld> OpenAsync()
    {
        var world = new MailWorld();
        // The store is initialized before the account is added and synced.
        await world.Data.InitializeAsync();
        world.Account = NewAccount();
        Assert.True(world.Accounts.AddAccount(world.Account));
        // This first sync is the one that applies the sync window to mail already on the server.
        await world.Sync.SynchronizeFolderAsync(world.Account.Id, "INBOX", false);
        return world;
    }

    /// <summary>The stand-in has no TLS, which an account must allow explicitly.</summary>
    public static EmailAccount NewAccount() => new()
    {
        EmailAddress = Address,
        Password = Password,
        ImapServer = "127.0.0.1",
        ImapPort = ImapPort,
        SmtpServer = "127.0.0.1",
        SmtpPort = SmtpPort,
        AllowUnencryptedImap = true,
        AllowUnencryptedSmtp = true,
    };

    /// <summary>
    /// Eight hex characters from a new GUID go after the subject, e.g. "Planning 3f9c0a12".
    /// </summary>
    public static string Unique(string subject) => $"{subject} {Guid.NewGuid().ToString("N")[..8]}";

    /// <summary>Mail from someone else landing in the test user's Inbox.</summary>
    public static Task ArriveAsync(string from, string subject, string text) =>
        ArriveAsync(from, subject, new TextPart("plain") { Text = text });

    /// <summary>
    /// When received is null the server sets the message's internal date itself.
    /// </summary>
    public static async Task ArriveAsync(string from, string subject, MimeEntity body, DateTimeOffset? received = null)
    {
        var message = new MimeMessage();
        message.From.Add(InternetAddress.Parse(from));
        message.To.Add(MailboxAddress.Parse(Address));
        message.Subject = subject;
        message.Body = body;
        using var client = new ImapClient();
        // SecureSocketOptions.None connects in plain text, matching the account's unencrypted
        // settings.
        await client.ConnectAsync("127.0.0.1", ImapPort, SecureSocketOptions.None);
        await client.AuthenticateAsync(Address, Password);
        // InternalDate is what the sync window compares against, not the message's Date header.
        await client.Inbox.AppendAsync(new AppendRequest(message, MessageFlags.None) { InternalDate = received });
        await client.DisconnectAsync(true);
    }

    /// <summary>The stored row with this subject, after syncing the folder unless told not to.</summary>
    public async Task<EmailSummary?> FindAsync(string folder, string subject, bool sync = true)
    {
        if (sync) await Sync.SynchronizeFolderAsync(Account.Id, folder, false);
        // Only the first page of up to 500 rows is searched.
        var rows = await Data.GetEmailSummariesAsync(folder, Account.Id, 1, 500);
        // The subject must match exactly; Unique makes it distinct from other tests' mail.
        return rows.FirstOrDefault(r => r.Subject == subject);
    }

    public async Task<EmailSummary> WaitForAsync(string folder, string subject, TimeSpan timeout)
    {
        // The deadline is checked only after each attempt, so at least one attempt runs even with
        // a zero timeout.
        var until = DateTime.UtcNow + timeout;
        while (true)
        {
            // Each attempt re-syncs the folder through FindAsync before looking.
            if (await FindAsync(folder, subject) is { } row) return row;
            if (DateTime.UtcNow > until) throw new TimeoutException($"'{subject}' did not reach {folder}");
            // Polls every half second until found or past the deadline.
            await Task.Delay(500);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // ToList copies the account list before any service is disposed.
        foreach (var account in Accounts.Accounts.ToList())
            if (Accounts.GetServiceForAccount(account.Id) is IAsyncDisposable service)
                await service.DisposeAsync();
        // The store is disposed after the services that use it.
        Data.Dispose();
        // Restores the protector settings captured at construction, for the tests that follow.
        SecureCredentialHelper.Protector = _savedProtector;
        SecureCredentialHelper.RequireProtector = _savedRequire;
    }

    /// <summary>Keeps the mail store's key for the run, where the app keeps it in the Keychain.</summary>
    private sealed class MemoryCacheKeys : ICacheKeyStore
    {
        /// <summary>
        /// Starts empty, so the store creates and saves a key on first use.
        /// </summary>
        private string? _key;
        public string? Load() => _key;
        public bool Save(string key) { _key = key; return true; }
    }
}
