using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Net.Http.Json;
using AlveNix.Core.DependencyInjection;
using AlveNix.Core.Factories;
using AlveNix.Core.Helper;
using AlveNix.Core.Interfaces;
using AlveNix.Core.LargeFiles;
using AlveNix.Core.Models;
using AlveNix.Core.Records;
using AlveNix.Core.Services;
using AlveNix.Core.ViewModels;
using CommunityToolkit.Mvvm.Input;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using Xunit;

namespace AlveNix.Tests;

/// <summary>
/// Core's view models driven through a job the way the desktop app wires them (DesktopServices and
/// SyvaNix.ViewModels.MainViewModel), against the mail stand-in (dovecot) and the company stand-in.
/// The mailbox is reached as a mail provider offers it, over STARTTLS.
/// </summary>
public partial class ViewModelJobsTests
{
    /// <summary>
    /// The app's account and the direct Mailbox connection both sign in with these.
    /// </summary>
    private const string Me = "tester@alvenix.test", MyPassword = "tester-pass";

    // ---- add an account -------------------------------------------------------------------------

    [Fact]
    public async Task AddAccount_FromSettings_SignsInAndSavesTheAccount()
    {
        await using var desk = await Desk.StartAsync(addAccount: false);

        await desk.AddAccountAsync(MyPassword);

        Assert.Empty(desk.Ui.Errors);
        var account = Assert.Single(desk.Accounts.Accounts);
        Assert.Equal(Me, account.EmailAddress);
        Assert.True(account.IsDefault);
        // SavedEvents counts OnConfigurationSaved, so exactly one successful save must be raised.
        Assert.Equal(1, desk.SavedEvents);
        // After a successful add the form goes back to the first tab and its password field is
        // cleared.
        Assert.Equal(0, desk.Settings.SelectedTabIndex);
        Assert.Equal(string.Empty, desk.Settings.Password);
        // Kept on disk, with the password encrypted.
        var reloaded = desk.NewAccountManager();
        await reloaded.LoadAccountsAsync();
        Assert.Equal(Me, Assert.Single(reloaded.Accounts).EmailAddress);
        // The raw accounts.json must not contain the plaintext password.
        Assert.DoesNotContain(MyPassword, File.ReadAllText(Path.Combine(desk.AccountsFolder, "accounts", "accounts.json")));
    }

    [Fact]
    public async Task AddAccount_WrongPassword_ShowsTheErrorAndSavesNothing()
    {
        await using var desk = await Desk.StartAsync(addAccount: false);

        // The error pair is the dialog title and text passed to TestUi.ShowError.
        await desk.AddAccountAsync("not-the-password");
        Assert.Equal(("Couldn't connect", "The mailbox did not accept the sign-in. The mail server didn't accept your email address or password. Check them in Settings."),
            Assert.Single(desk.Ui.Errors));

        Assert.Empty(desk.Accounts.Accounts);
        Assert.Equal(0, desk.SavedEvents);
        // After a failed sign-in the form shows its advanced server fields.
        Assert.True(desk.Settings.IsAdvanced);
        // A fresh manager finds nothing on disk.
        Assert.False(desk.NewAccountManager().HasSavedAccounts());
    }

    // ---- select a folder and list its mail ------------------------------------------------------

    [Fact]
    public async Task SelectInbox_ListsTheSyncedMail_AndOpensTheChosenMessage()
    {
        // The message is appended before Desk starts, so the first inbox sync already holds it.
        var subject = await Mailbox.DeliverAsync("Planning notes", "The site visit moves to Tuesday.");
        await using var desk = await Desk.StartAsync();

        var inbox = await desk.SelectInboxAsync();

        Assert.Equal("Inbox", desk.List.Title);
        var onServer = await Mailbox.CountAsync("INBOX");
        // TotalCount counts the whole folder within the sync window, while Emails holds one page;
        // for example, 120 messages with a page size of 50 gives 50 rows.
        Assert.Equal(onServer, desk.List.TotalCount);
        Assert.Equal(Math.Min(onServer, EmailListViewModel.PageSize), desk.List.Emails.Count);
        // Rows must come newest first by ReceivedDate.
        Assert.Equal(desk.List.Emails.OrderByDescending(e => e.ReceivedDate).Select(e => e.Id), desk.List.Emails.Select(e => e.Id));
        Assert.True(inbox.UnreadCount > 0);

        // Opening sets the reading pane to the same object the list returns.
        var opened = await desk.OpenAsync(subject);
        Assert.Equal(desk.Account!.Id, opened.AccountId);
        Assert.Same(opened, desk.Pane.DisplayedEmail);
        Assert.Contains("The site visit moves to Tuesday.", opened.Body);
    }

    // ---- compose a reply and queue it -----------------------------------------------------------

    [Fact]
    public async Task Reply_WhileUnpaid_StopsAtTheAccessCheck_OncePaid_IsQueuedAndArrives()
    {
        var subject = await Mailbox.DeliverAsync("Roof repair", "Can you confirm Monday for the roofers?");
        await using var desk = await Desk.StartAsync();
        await desk.SelectInboxAsync();
        var original = await desk.OpenAsync(subject);

        // As MainViewModel.ReplyToEmail opens it.
        var composer = desk.Launch.CreateComposer(original, ReplyRecipients.ForReply(original).To,
            "Re: " + original.Subject, desk.Launch.BuildQuotedBodyAsHtml(original, "reply"));
        // DeliverAsync sends from "Test User" at Me, so a reply goes back to the user's own inbox.
        Assert.Equal("Test User <" + Me + ">", composer.To);
        // The new text goes above the quoted original.
        composer.Body = "<p>Monday is confirmed.</p>" + composer.Body;
        var closed = false;
        composer.RequestClose += _ => closed = true;

        // Unpaid: the send is refused, the composer stays open, nothing is held for undo and
        // nothing is queued unsent.
        await desk.SendAsync(composer);
        Assert.Equal(("Sending is paused", "Your AlveNix access is read-only right now, so mail can't be sent. Your message is still here — save it as a draft."),
            Assert.Single(desk.Ui.Errors));
        Assert.False(closed);
        Assert.False(desk.Undo.HasPending);
        Assert.Empty(await desk.Store.GetUnsentEmailsAsync());

        // Errors is cleared so the paid attempt must add none.
        desk.Ui.Errors.Clear();
        await desk.PayAsync();
        await desk.SendAsync(composer);

        Assert.Empty(desk.Ui.Errors);
        Assert.True(closed);
        // Undo.Current is read while the send is still held for the 5-second delay set in
        // StartAsync.
        Assert.Equal("Re: " + subject, desk.Undo.Current?.Subject);
        var arrived = await Mailbox.WaitForAsync("INBOX", "Re: " + subject);
        // MimeKit's InReplyTo has no angle brackets, so the original id is trimmed before
        // comparing.
        Assert.Equal(original.MessageId?.Trim('<', '>'), arrived.InReplyTo);
        Assert.Contains("Monday is confirmed.", arrived.HtmlBody ?? "");
        await Mailbox.WaitForAsync("Sent", "Re: " + subject);
        // After delivery and the copy to Sent, nothing is left pending for undo.
        Assert.False(desk.Undo.HasPending);
    }

    [Fact]
    public async Task Compose_NoRecipientBadAddressOrAttachmentOver25MB_IsRefusedWithTheCodesMessage()
    {
        await using var desk = await Desk.StartAsync();
        await desk.PayAsync();
        // As MainViewModel.OpenNewComposer opens an empty one.
        var composer = desk.Launch.CreateComposer(null!, "", "", null!, desk.Account!);
        composer.Subject = "Site photos";

        // Three sends are refused in turn: no recipient, then a bad address in a list, then an
        // oversized attachment, each adding one error in that order.
        await desk.SendAsync(composer);
        composer.To = "asha.rao@alvenix.test; not-an-address";
        await desk.SendAsync(composer);
        composer.To = "asha.rao@alvenix.test";
        var big = Path.Combine(TestSetup.Home, "site-photos.zip");
        // SetLength makes the file one byte over MaxAttachmentBytes without writing any content.
        using (var f = File.Create(big)) f.SetLength(ComposeViewModel.MaxAttachmentBytes + 1);
        composer.Attachments.Add(big);
        await desk.SendAsync(composer);

        // The message names the file by its name.
        const string tooBig = "site-photos.zip is over 25 MB. Most mail servers refuse a message that big — share it as a link instead.";
        Assert.Equal(new[]
        {
            ("No recipient", "Add at least one recipient in To, Cc or Bcc before sending."),
            ("Check the addresses", "'not-an-address' doesn't look like an email address."),
            ("File too large", tooBig),
        }, desk.Ui.Errors);
        Assert.False(desk.Undo.HasPending);
        Assert.Empty(await desk.Store.GetUnsentEmailsAsync());

        // Picked with Attach, the file is turned away before it is attached.
        composer.Attachments.Clear();
        desk.Ui.Errors.Clear();
        // PickedFiles is what TestUi returns when the composer asks for files to attach.
        desk.Ui.PickedFiles = new List<string> { big };
        await ((IAsyncRelayCommand)composer.AttachFilesCommand).ExecuteAsync(null);
        Assert.Equal(("File too large", tooBig), Assert.Single(desk.Ui.Errors));
        // The oversized file is refused at picking time, so it never reaches Attachments.
        Assert.Empty(composer.Attachments);
    }

    // ---- AI help in mail -------------------------------------------------------------------------

    [Fact]
    public async Task RecheckImportance_WhileUnpaid_ShowsTheAiCheck_OncePaid_MarksTheUrgentMail()
    {
        var subject = await Mailbox.DeliverAsync("Boiler", "This is urgent: the boiler is leaking.");
        await using var desk = await Desk.StartAsync();
        // The account's ML endpoint points at StandIn so the importance check is answered there.
        desk.Account!.MlEngineApiUrl = StandIn.BaseUrl;
        await desk.SelectInboxAsync();
        var recheck = (IAsyncRelayCommand)desk.List.RecheckImportanceCommand;

        // Unpaid, the list reports a dialog error, while the pane shows its AI error as text
        // instead.
        await recheck.ExecuteAsync(null);
        Assert.Equal(("Recheck importance", "AI features need a TelnoTor plan with full access."), Assert.Single(desk.Ui.Errors));
        await desk.OpenAsync(subject);
        await ((IAsyncRelayCommand)desk.Pane.SummarizeCommand).ExecuteAsync(null);
        Assert.Equal("AI features need a TelnoTor plan with full access.", desk.Pane.AiError);

        await desk.PayAsync();
        await recheck.ExecuteAsync(null);
        // Once paid, the recheck marks the message whose body says "urgent" as high priority.
        Assert.True(desk.List.Emails.Single(e => e.Subject == subject).IsHighPriority);
    }

    // ---- meeting invites ------------------------------------------------------------------------

    [Fact]
    public async Task Invitation_AcceptedFromTheReadingPane_SendsTheOrganiserAReply()
    {
        var walk = "Site walk " + Guid.NewGuid().ToString("N")[..6];
        // The UID comes from the event name with spaces turned into hyphens; the 2030 date keeps
        // the event in the future; ORGANIZER is Me, so the reply comes back to this inbox.
        var ics = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nMETHOD:REQUEST\r\nBEGIN:VEVENT\r\nUID:" + walk.Replace(' ', '-') +
                  "@example.net\r\nDTSTART:20300105T140000Z\r\nDTEND:20300105T150000Z\r\nSUMMARY:" + walk +
                  "\r\nORGANIZER:mailto:" + Me + "\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        var subject = await Mailbox.DeliverAsync("Invitation: " + walk, "",
            new MultipartAlternative { new TextPart("plain") { Text = "You are invited." }, new TextPart("calendar") { Text = ics } });
        await using var desk = await Desk.StartAsync();
        await desk.PayAsync();
        // As MainViewModel configures it: the reading pane's answer goes out through the account.
        MeetingResponseImporter.Configure(desk.Smtp, desk.Calendar, desk.Accounts, StandIn.Log);
        await desk.SelectInboxAsync();
        await desk.OpenAsync(subject);
        // The pane parses the text/calendar part and shows its SUMMARY.
        Assert.Equal(walk, desk.Pane.Invite?.Summary);

        await ((IAsyncRelayCommand<string?>)desk.Pane.RsvpCommand).ExecuteAsync("ACCEPTED");

        var reply = await Mailbox.WaitForAsync("INBOX", "Accepted: " + walk);
        // The reply's calendar part must be an iCalendar REPLY that marks the attendee as
        // accepted.
        var answer = reply.BodyParts.OfType<TextPart>().Single(p => p.ContentType.IsMimeType("text", "calendar")).Text;
        Assert.Contains("METHOD:REPLY", answer);
        Assert.Contains("PARTSTAT=ACCEPTED", answer);
        Assert.Empty(desk.Ui.Errors);
    }

    [Fact]
    public async Task NewEvent_InvitesItsAttendees_AndAnAttendeesReplyIsImportedOntoTheEvent()
    {
        await using var desk = await Desk.StartAsync();
        await desk.PayAsync();
        MeetingResponseImporter.Configure(desk.Smtp, desk.Calendar, desk.Accounts, StandIn.Log);
        var day = DateTime.Today.AddDays(4);
        var title = "Crew briefing " + Guid.NewGuid().ToString("N")[..6];
        var editor = new EventComposeViewModel(day, desk.Ui, desk.Calendar, StandIn.Log, desk.Directory, desk.Smtp, desk.Account, desk.MeetingLinks)
        {
            Subject = title,
        };
        editor.AddAttendeeCommand.Execute(new Contact { EmailAddress = "shared@alvenix.test" });
        await ((IAsyncRelayCommand)editor.SaveCommand).ExecuteAsync(null);

        // The invitation is read from the attendee's inbox, not the user's.
        var sent = await Mailbox.WaitForAsync("INBOX", "Invitation: " + title, "shared@alvenix.test", "shared-pass");
        var invite = IcsInvite.Parse(sent.BodyParts.OfType<TextPart>().Single(p => p.ContentType.IsMimeType("text", "calendar")).Text);
        // The UID of an invite the app created yields the event's numeric id.
        var eventId = Assert.IsType<long>(IcsInvite.EventIdFromUid(invite.Uid));

        // The colleague declines from their own mail program; the reply is read when it is opened.
        var reply = IcsInvite.BuildReply(invite, "shared@alvenix.test", "Shared Desk", "DECLINED");
        var subject = await Mailbox.DeliverAsync("Declined: " + title, "",
            new MultipartAlternative { new TextPart("plain") { Text = "Declined." }, new TextPart("calendar") { Text = reply } });
        await desk.SelectInboxAsync();
        await desk.OpenAsync(subject);

        // Opening the reply imports it onto the event; the lambda returns null until the Declined
        // response appears.
        var declined = await RecordsRig.UntilAsync(async () => (await desk.Calendar.GetResponsesAsync(eventId))
            .FirstOrDefault(r => r.Email == "shared@alvenix.test" && r.Status == "Declined"));
        Assert.NotNull(declined);
    }

    // ---- signatures -----------------------------------------------------------------------------

    [Fact]
    public async Task Signature_SavedInTheEditor_GoesOnANewMessage_AfterTheCompanyBlock()
    {
        await using var desk = await Desk.StartAsync();
        using var http = new HttpClient();
        (await http.PutAsJsonAsync(StandIn.BaseUrl + "/_test/company-signature",
            new { enabled = true, html = "<p>AlveNix Test Co.</p>", allowPersonalLine = true })).EnsureSuccessStatusCode();
        var company = new CompanySignatureService(desk.Identity, StandIn.Log, StandIn.Tokens);
        await company.RefreshAsync();

        // As MainViewModel.OpenSignatureSettings opens the editor: the account's signature, saved.
        var editor = new SignatureEditorViewModel(desk.Accounts, new SignatureService());
        var saved = new TaskCompletionSource();
        editor.RequestClose += () => saved.TrySetResult();
        while (editor.IsLoading) await Task.Delay(10);
        editor.HtmlContent = "<p>Kind regards, Test User</p>";
        // SaveCommand is run without awaiting; RequestClose marks the end, and the wait allows up
        // to 10 s.
        editor.SaveCommand.Execute(null);
        await saved.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The composer finds the company signature through the static ServiceLocator, which is
        // reset in finally so no other test keeps it.
        ServiceLocator.Provider = new ServiceCollection().AddSingleton(company).BuildServiceProvider();
        try
        {
            var composer = desk.Launch.CreateComposer(null!, "", "", null!, desk.Account!);
            // The signature is added to the body in the background, so the test polls for up to
            // 200 × 10 ms.
            for (var i = 0; i < 200 && !composer.Body.Contains("Kind regards"); i++) await Task.Delay(10);
            // The company block must come first, then a <br>, then the personal signature.
            Assert.Matches("AlveNix Test Co\\..*<br><p>Kind regards, Test User</p>", composer.Body);
        }
        finally
        {
            ServiceLocator.Provider = null;
            await http.DeleteAsync(StandIn.BaseUrl + "/_test/company-signature");
        }
    }

    // ---- create an event ------------------------------------------------------------------------

    [Fact]
    public async Task NewEvent_WhileUnpaid_IsRefused_OncePaid_IsCreatedOnTheCalendar()
    {
        await using var desk = await Desk.StartAsync(addAccount: false);
        var day = DateTime.Today.AddDays(3);
        var title = "Site visit " + Guid.NewGuid().ToString("N")[..6];
        // OnSave collects each event the editor reports as saved.
        var saved = new List<CalendarEvent>();

        // As CalendarVM.OpenEventEditorAction builds the editor for a day.
        EventComposeViewModel NewEditor()
        {
            // Each attempt builds a fresh editor with the same day, title and location.
            var vm = new EventComposeViewModel(day, desk.Ui, desk.Calendar, StandIn.Log, desk.Directory, desk.Smtp, desk.Account, desk.MeetingLinks);
            vm.OnSave = saved.Add;
            vm.Subject = title;
            vm.Location = "Baker Street";
            return vm;
        }

        await ((IAsyncRelayCommand)NewEditor().SaveCommand).ExecuteAsync(null);
        // Unpaid, the save shows this error and never calls OnSave.
        Assert.Equal(("Calendar", "Calendar changes need full TelnoTor access. Your plan is read-only right now."), Assert.Single(desk.Ui.Errors));
        Assert.Empty(saved);

        desk.Ui.Errors.Clear();
        await desk.PayAsync();
        await ((IAsyncRelayCommand)NewEditor().SaveCommand).ExecuteAsync(null);

        Assert.Empty(desk.Ui.Errors);
        var created = Assert.Single(saved);
        Assert.Equal(title, created.Subject);
        // With no time chosen, the event runs from 09:00 to 10:00 on the chosen day.
        Assert.Equal(day.AddHours(9), created.StartTime);
        Assert.Equal(day.AddHours(10), created.EndTime);
        // The calendar is asked for the day in UTC, and the stored event must carry the same
        // server id and location.
        var onServer = await desk.Calendar.GetEventsAsync(Me, day.ToUniversalTime(), day.AddDays(1).ToUniversalTime());
        var stored = Assert.Single(onServer, e => e.Title == title);
        Assert.Equal(created.ServerId, stored.Id);
        Assert.Equal("Baker Street", stored.Location);
    }

    [Fact]
    public async Task OpenedEvent_KeepsItsOwnRoomWithoutAWarning_AndAnAllDayOneSavedUnchangedKeepsItsDay()
    {
        await using var desk = await Desk.StartAsync(addAccount: false);
        await desk.PayAsync();
        var day = DateTime.Today.AddDays(5);
        CalendarEvent? saved = null;
        var editor = new EventComposeViewModel(day, desk.Ui, desk.Calendar, StandIn.Log, desk.Directory, desk.Smtp, desk.Account, desk.MeetingLinks)
        {
            Subject = "Away day", IsAllDay = true, OnSave = e => saved = e,
        };
        // The lambda gives null until a room is selected, which shows the room list has loaded.
        await RecordsRig.UntilAsync(() => Task.FromResult(editor.SelectedRoom));
        editor.SelectedRoom = editor.Rooms.Single(r => r.Name == "Lotus");
        await ((IAsyncRelayCommand)editor.SaveCommand).ExecuteAsync(null);

        // As CalendarVM.OpenEventEditorForEditAction opens it again, then Save with nothing changed.
        editor = new EventComposeViewModel(saved!, desk.Ui, desk.Calendar, StandIn.Log, desk.Directory, desk.Smtp, desk.Account, desk.MeetingLinks)
        {
            OnSave = e => saved = e,
        };
        // The wait ends only when the room's free state has been checked.
        var room = await RecordsRig.UntilAsync(() => Task.FromResult(editor.SelectedRoom is { IsFree: not null } r ? r : null));
        // The event's own booking must not count as a clash: Lotus is free and no warning is
        // shown.
        Assert.Equal(("Lotus", true, false), (room.Name, room.IsFree, editor.HasRoomWarning));
        // An all-day event shows the same start and end date, though the stored end is the next
        // midnight.
        Assert.Equal(day, editor.EndDate);
        await ((IAsyncRelayCommand)editor.SaveCommand).ExecuteAsync(null);

        Assert.Empty(desk.Ui.Errors);
        // Saved unchanged, the all-day event keeps its day: start at day, end at day plus one.
        Assert.Equal((day, day.AddDays(1)), (saved!.StartTime, saved.EndTime));
    }

    // ---- the calendar page ----------------------------------------------------------------------

    [Fact]
    public async Task CalendarPage_OfTheSignedInUser_ShowsTheirEvents_OneWithAColleague_OneAllDay()
    {
        await StandIn.ResetAsync();
        // As App signs in: the session from the sign-in stand-in's answer, the calendar called with its token.
        var auth = StandIn.TelnotorSignIn(new StandIn.MemoryTokenStore());
        // This runs the real sign-in flow against StandIn, with tokens kept in memory.
        var login = await auth.LoginAsync();
        // login.Error is the failure message if the sign-in went wrong.
        Assert.False(login.IsError, login.Error);
        var identity = new IdentitySession();
        identity.SetFromClaims(login.User.Claims);
        var ui = new TestUi();
        // The calendar service gets its token through AuthTokens on this sign-in, not through
        // StandIn.Tokens.
        var calendar = new CalendarViewModel(new CalendarApiService(identity, StandIn.Log, new StandIn.AuthTokens(auth)), identity, ui, ui, StandIn.Log);

        // What the page does each time it appears.
        await ((IAsyncRelayCommand)calendar.RefreshCommand).ExecuteAsync(null);

        Assert.Null(calendar.Error);
        // Holidays are filtered out so only the user's own events are checked.
        var shown = calendar.Days.SelectMany(d => d.Events.Concat(d.AllDayEvents)).Where(e => !e.IsHoliday).ToList();
        Assert.Contains(shown, e => !e.IsAllDay && e.Attendees == "asha.rao@alvenix.test");
        Assert.Contains(shown, e => e.IsAllDay);
    }

    // ---- the app, as DesktopServices and MainViewModel put it together --------------------------

    private sealed class Desk : IAsyncDisposable
    {
        public readonly TestUi Ui = new();
        /// <summary>
        /// Each Desk gets its own folder under TestSetup.Home for the mail cache, the accounts and
        /// the rule files.
        /// </summary>
        public readonly string AccountsFolder = Path.Combine(TestSetup.Home, "desk-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// These fields are set in StartAsync; null! stands until then.
        /// </summary>
        public IdentitySession Identity = null!;
        public AccessRecheckService Recheck = null!;
        public IDataStore Store = null!;
        public AccountManagerService Accounts = null!;
        public SettingsViewModel Settings = null!;
        public FolderListViewModel Folders = null!;
        public ReadingPaneViewModel Pane = null!;
        public EmailListViewModel List = null!;
        public EmailSyncService Sync = null!;
        public SmtpService Smtp = null!;
        public UndoSendService Undo = null!;
        public EmailOutboxService Outbox = null!;
        public ComposeLaunchService Launch = null!;
        public CalendarApiService Calendar = null!;
        public DirectoryApiService Directory = null!;
        public ChatMeetingLinkService MeetingLinks = null!;
        public int SavedEvents;
        /// <summary>
        /// The task started by the last folder selection; the event handler can't be awaited, so
        /// SelectInboxAsync awaits this instead.
        /// </summary>
        private Task _folderLoad = Task.CompletedTask;

        /// <summary>
        /// The first account, or null before any account is added.
        /// </summary>
        public EmailAccount? Account => Accounts.Accounts.FirstOrDefault();

        /// <summary>A signed-in user whose access came from the stand-in (unpaid), with the mail account added from Settings.</summary>
        public static async Task<Desk> StartAsync(bool addAccount = true)
        {
            // Every Desk starts from a reset StandIn, which is why tests that add StandIn data do
            // so after StartAsync.
            await StandIn.ResetAsync();
            var d = new Desk();
            var log = StandIn.Log;
            var tokens = StandIn.Tokens;
            d.Identity = StandIn.SignedIn();
            var portal = new PortalApiService(log, tokens);
            d.Recheck = new AccessRecheckService(portal, d.Identity, log, new AccessStateStore());
            // The first recheck records the unpaid access that a reset gives.
            await d.Recheck.RecheckNowAsync();

            d.Store = new LiteDbDataStore(log, null, Path.Combine(d.AccountsFolder, "mail-cache.db"));
            await d.Store.InitializeAsync();
            // The account manager uses Store, so Store has to be set up first.
            d.Accounts = d.NewAccountManager();
            d.Smtp = new SmtpService();
            var jobs = new BackgroundJobManager(log);
            d.Sync = new EmailSyncService(d.Accounts, d.Store, log);
            var ai = new AiAssistantService(d.Accounts, d.Identity, log, tokens);
            var ml = new MlEngineApiService(d.Accounts, d.Identity, log, tokens);
            d.Directory = new DirectoryApiService(d.Accounts, log, tokens);
            d.MeetingLinks = new ChatMeetingLinkService(d.Identity, log, tokens);
            d.Calendar = new CalendarApiService(d.Identity, log, tokens);
            d.Undo = new UndoSendService(d.Store, log);
            // The outbox sends through Smtp and hands sends to Undo, so both are built before it.
            d.Outbox = new EmailOutboxService(d.Store, d.Accounts, d.Smtp, log, d.Undo);
            var recordsApi = new RecordsApiClient(d.Identity, log, tokens);
            var records = new RecordsSession(recordsApi, d.Identity, log);
            var filing = new FilingService(d.Store, recordsApi, records, d.Accounts, log,
                new RecommendationEngine(records, recordsApi, ai, log), d.Sync);

            d.Settings = new SettingsViewModel(d.Accounts, new ImapClientFactory(), d.Ui, d.Ui, log, d.Identity, portal, StandIn.Ui);
            d.Folders = new FolderListViewModel(d.Accounts, d.Store, d.Ui, log);
            d.Pane = new ReadingPaneViewModel(ai, d.Store, d.Ui, d.Ui, ml, d.Accounts, null, log);
            // The list is given the pane, which is how selecting a row opens the message.
            d.List = new EmailListViewModel(d.Store, d.Accounts, d.Ui, d.Ui, log, jobs, d.Pane, null, ml);
            d.Launch = new ComposeLaunchService(d.Store, d.Accounts, ai, d.Ui, d.Smtp, jobs, d.Ui, d.Ui, d.Settings, ml,
                d.Directory, d.Undo, records, filing, new SignatureService(), new LargeFileService(log, tokens), d.Identity);

            // MainViewModel's own handlers: a picked folder loads its mail; a saved account is counted.
            d.Folders.FolderSelected += (_, folder) => d._folderLoad = d.List.LoadEmailsForFolder(folder.Path, folder.AccountId);
            d.Settings.OnConfigurationSaved += (_, _) => d.SavedEvents++;
            d.Settings.UndoSendDelayIndex = 1; // 5 seconds
            // The outbox runs from here on; DisposeAsync stops it.
            d.Outbox.Start();

            if (addAccount)
            {
                await d.AddAccountAsync(MyPassword);
                // Tests that keep the default get a signed-in account or fail here.
                Assert.NotNull(d.Account);
            }
            return d;
        }

        /// <summary>
        /// Each call makes a new manager over the same folder, so it reads whatever was saved to
        /// disk.
        /// </summary>
        public AccountManagerService NewAccountManager() => new(new ImapClientFactory(), StandIn.Log, Store, null, AccountsFolder);

        /// <summary>The Add New form filled in and Connect Account pressed.</summary>
        public Task AddAccountAsync(string password)
        {
            Settings.NewEmail = Me;
            Settings.Password = password;
            Settings.ImapServer = "127.0.0.1";
            Settings.ImapPortStr = "1143";
            Settings.SmtpServer = "127.0.0.1";
            Settings.SmtpPortStr = "1587";
            // AddAccount takes the form values set above, with plain ports 1143 and 1587 on the
            // loopback address.
            return Settings.AddAccount();
        }

        /// <summary>What MainViewModel does after an account was saved (folder list, first sync), then a click on Inbox.</summary>
        public async Task<Folder> SelectInboxAsync()
        {
            // The null-forgiving mark assumes the account has a service; this runs only after an
            // account was added.
            var service = Accounts.GetServiceForAccount(Account!.Id)!;
            // Folders are stored before the sync and the folder list load, which read them.
            await Store.SaveFoldersAsync(await service.GetFoldersAsync(), Account.Id);
            await Sync.SynchronizeFolderAsync(Account.Id, "INBOX", false);
            await Folders.LoadFoldersForAccountAsync(Account.Id);

            // The single account node's first folder is taken as Inbox.
            var inbox = Folders.AccountNodes.Single().Folders.First();
            Folders.SelectedFolder = inbox;
            // Setting SelectedFolder raises FolderSelected, whose load task is awaited here.
            await _folderLoad;
            return inbox;
        }

        /// <summary>Clicks the row with this subject and waits for the message in the reading pane.</summary>
        public async Task<EmailMessage> OpenAsync(string subject)
        {
            // Assert.Single fails unless exactly one row has this subject.
            List.SelectedSummary = Assert.Single(List.Emails, e => e.Subject == subject);
            // Polls up to 100 × 100 ms for the full message with its body downloaded.
            for (var i = 0; i < 100 && !(List.SelectedEmail is { IsBodyDownloaded: true }); i++) await Task.Delay(100);
            // IsType fails if only a summary or nothing was loaded in time.
            return Assert.IsType<EmailMessage>(List.SelectedEmail);
        }

        /// <summary>The test's own call that sets a paid level, then the app's access re-check.</summary>
        public async Task PayAsync()
        {
            // The access level is raised on StandIn, then the app's recheck must make sending
            // allowed.
            await StandIn.PostAsync("/_test/access-level", new { level = "Full" });
            await Recheck.RecheckNowAsync();
            Assert.True(Identity.CanSendMail);
        }

        public Task SendAsync(ComposeViewModel composer) => ((IAsyncRelayCommand)composer.SendEmailCommand).ExecuteAsync(null);

        public async ValueTask DisposeAsync()
        {
            // Held sends are released before the outbox stops, and the store, which both use, is
            // disposed last.
            Undo.ReleaseAllNow();
            await Outbox.StopAsync();
            (Store as IDisposable)?.Dispose();
        }
    }

    /// <summary>The dispatcher, dialogs and file pickers: inline, with the errors shown kept for the test; a name prompt answers <see cref="InputAnswer"/>.</summary>
    internal sealed class TestUi : IDispatcherService, IDialogService, IFileService
    {
        /// <summary>
        /// ShowError adds under a lock on this list; tests read it only after their commands are
        /// awaited.
        /// </summary>
        public readonly List<(string Title, string Text)> Errors = new();
        public List<string>? PickedFiles;
        public string? InputAnswer;
        /// <summary>What a yes/no question is answered ("No" unless a test says otherwise).</summary>
        public bool Answer;

        /// <summary>
        /// Invoke and InvokeAsync run the action on the calling thread.
        /// </summary>
        public void Invoke(Action action) => action();
        public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
        public void ShowEmojiPicker() { }
        public void RefreshUI() { }
        public void EnableCollectionSynchronization(System.Collections.IEnumerable collection, object lockObject) { }

        public void ShowMessage(string title, string message) { }
        public void ShowError(string title, string error) { lock (Errors) Errors.Add((title, error)); }
        /// <summary>
        /// The synchronous question always answers no; only AskQuestionAsync returns Answer.
        /// </summary>
        public bool AskQuestion(string title, string question) => false;
        /// <summary>
        /// A name prompt returns InputAnswer, which is null unless a test sets it.
        /// </summary>
        public Task<string?> GetInputAsync(string title, string prompt, string defaultValue = "") => Task.FromResult(InputAnswer);
        public Task<DateTime?> PickDateTimeAsync(string title, DateTime defaultTime) => Task.FromResult<DateTime?>(null);
        public Task<bool> AskQuestionAsync(string title, string message) => Task.FromResult(Answer);
        public void ShowSignatureEditor() { }
        public string? ShowSaveFileDialog(string defaultFileName) => null;
        /// <summary>
        /// Both pickers return PickedFiles; the single-file picker takes its first entry.
        /// </summary>
        public Task<List<string>?> PickAttachmentFilesAsync() => Task.FromResult(PickedFiles);

        public string? PickFile() => null;
        /// <summary>
        /// This returns null when no files are set.
        /// </summary>
        public Task<string?> PickFileAsync() => Task.FromResult(PickedFiles?.FirstOrDefault());
        public Task<string?> SaveBytesAsync(string suggestedFileName, byte[] bytes, string? mimeType = null) => Task.FromResult<string?>(null);
        public Task<string?> SaveFileAsync(string suggestedFileName, string sourcePath, string? mimeType = null) => Task.FromResult<string?>(null);
    }

    /// <summary>The test mailbox seen directly on dovecot: mail arriving from a colleague, and what the app sent.</summary>
    private static class Mailbox
    {
        /// <summary>
        /// This direct connection uses no TLS.
        /// </summary>
        private static async Task<ImapClient> ConnectAsync(string user = Me, string password = MyPassword)
        {
            var client = new ImapClient();
            await client.ConnectAsync("127.0.0.1", 1143, SecureSocketOptions.None);
            await client.AuthenticateAsync(user, password);
            return client;
        }

        /// <summary>A message from the user's own address (the only one the stand-in delivers to) with a unique subject.</summary>
        public static async Task<string> DeliverAsync(string subject, string text, MimeEntity? body = null)
        {
            // A 6-character hex suffix keeps each subject unique across tests.
            subject += " " + Guid.NewGuid().ToString("N")[..6];
            var message = new MimeMessage { Subject = subject, Body = body ?? new TextPart("plain") { Text = text } };
            message.From.Add(new MailboxAddress("Test User", Me));
            message.To.Add(MailboxAddress.Parse(Me));
            // A generated Message-ID lets replies refer to this message through In-Reply-To.
            message.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId("alvenix.test");
            using var client = await ConnectAsync();
            // The message is appended straight into INBOX over IMAP, without any SMTP delivery.
            await client.Inbox.AppendAsync(message);
            await client.DisconnectAsync(true);
            return subject;
        }

        /// <summary>The messages of the folder inside the sync window (the Settings default of 90 days).</summary>
        public static async Task<int> CountAsync(string folder)
        {
            using var client = await ConnectAsync();
            var f = await client.GetFolderAsync(folder);
            await f.OpenAsync(FolderAccess.ReadOnly);
            // Only messages delivered within the sync window count, matching what the app syncs.
            return (await f.SearchAsync(SearchQuery.DeliveredAfter(DateTime.Today.AddDays(-UserSettingsStore.GetSyncWindowDays())))).Count;
        }

        public static async Task<MimeMessage> WaitForAsync(string folder, string subject, string user = Me, string password = MyPassword, int tries = 60)
        {
            // Each try opens a new connection and waits 500 ms after a miss; the default 60 tries
            // gives about 30 s.
            for (var i = 0; i < tries; i++)
            {
                using (var client = await ConnectAsync(user, password))
                {
                    var f = await client.GetFolderAsync(folder);
                    await f.OpenAsync(FolderAccess.ReadOnly);
                    // The subject search matches on contained text, and the first matching UID is
                    // used.
                    var uid = (await f.SearchAsync(SearchQuery.SubjectContains(subject))).FirstOrDefault();
                    // The default UniqueId from an empty search is not valid, which means nothing
                    // has arrived yet.
                    if (uid.IsValid) return await f.GetMessageAsync(uid);
                }
                await Task.Delay(500);
            }
            // After the last try the wait fails with the subject and folder named in the message.
            throw new TimeoutException($"'{subject}' did not arrive in {folder}");
        }
    }
}
