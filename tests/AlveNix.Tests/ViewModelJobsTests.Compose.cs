/*
 * Tests what the composer reaches beyond sending: saving and resuming drafts, autosave pacing,
 * recipient lines, large-file links, contact lists, contact search and suggestions, and the
 * profile photo. Each test starts a Desk, builds a composer through desk.Launch.CreateComposer,
 * and drives its commands. It then checks the server directly: drafts come back over IMAP through
 * DraftsAsync, large files and photos over HTTP from StandIn's URLs, contact lists from a fresh
 * ContactListsService. Subjects get a random suffix so IMAP subject searches match only this run's
 * messages.
 */
using System.Net;
using System.Net.Http.Json;
using AlveNix.Core.Contacts;
using AlveNix.Core.Interfaces;
using AlveNix.Core.LargeFiles;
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
/// What the composer reaches beyond sending: drafts, large-file links, contact lists, the contacts
/// page, and the profile photo, joined the way ComposeWindow and MainViewModel join them.
/// </summary>
public partial class ViewModelJobsTests
{
    // ---- drafts ---------------------------------------------------------------------------------

    [Fact]
    public async Task Draft_SavedWhileUnpaid_LandsInDrafts_EditFromTheList_ReopensItAndReplacesTheSavedCopy()
    {
        await using var desk = await Desk.StartAsync();
        var subject = "Porch quote " + Guid.NewGuid().ToString("N")[..6];
        // The composer starts with a To address, a subject and an HTML body holding the figure
        // 1,200. The reopened draft later changes it to 1,350.
        var composer = desk.Launch.CreateComposer(null!, "asha.rao@alvenix.test", subject, "<p>First figure: 1,200.</p>", desk.Account!);

        // ⌘S in the compose window.
        await ((IAsyncRelayCommand)composer.SaveDraftCommand).ExecuteAsync(null);
        // Draft-save problems appear in desk.Ui.Errors, so an empty list means the save went
        // through.
        Assert.Empty(desk.Ui.Errors);
        Assert.StartsWith("Draft saved", composer.StatusText);
        // WaitForAsync finds the saved message in Drafts, and its HTML body must hold the figure.
        Assert.Contains("1,200", (await Mailbox.WaitForAsync("Drafts", subject)).HtmlBody);

        // Drafts synced and listed; the row's "Edit draft" opens it as MainViewModel.OpenSavedDraftAsync does.
        await desk.Store.SaveFoldersAsync(await desk.Accounts.GetServiceForAccount(desk.Account!.Id)!.GetFoldersAsync(), desk.Account.Id);
        await desk.Sync.SynchronizeFolderAsync(desk.Account.Id, "Drafts", false);
        await desk.List.LoadEmailsForFolder("Drafts", desk.Account.Id);
        ComposeViewModel? reopened = null;
        var resumed = Task.CompletedTask;
        // The command only raises RequestEditSavedDraft. The handler keeps the resume task in
        // resumed so the test can await it after the command returns.
        desk.List.RequestEditSavedDraft += draft =>
        {
            reopened = desk.Launch.CreateComposer(null!, "", "", null!, desk.Account);
            resumed = reopened.ResumeSavedDraftAsync(draft, false);
        };
        await ((IAsyncRelayCommand<object?>)desk.List.EditDraftCommand).ExecuteAsync(Assert.Single(desk.List.Emails, e => e.Subject == subject));
        // The command can't await the event handler's work, so the resume task is awaited here.
        await resumed;

        Assert.NotNull(reopened);
        Assert.Equal(subject, reopened.Subject);
        Assert.Contains("asha.rao@alvenix.test", reopened.To);
        // A freshly resumed draft counts as saved, with no unsaved work.
        Assert.False(reopened.HasUnsavedWork);
        reopened.Body = reopened.Body.Replace("1,200", "1,350");
        await ((IAsyncRelayCommand)reopened.SaveDraftCommand).ExecuteAsync(null);

        // One copy holding the edited figure: the second save replaced the earlier draft rather
        // than adding another.
        var copies = await DraftsAsync(subject);
        Assert.Contains("1,350", Assert.Single(copies).HtmlBody);
        Assert.Empty(desk.Ui.Errors);

        // A received message in the Inbox: its row's "Edit draft" is off and resumes nothing; a save from
        // whatever composer is open leaves the message on the server.
        var invoice = await Mailbox.DeliverAsync("Your invoice", "Invoice 1042 is due in 14 days.");
        // The invoice is synced into the Inbox so its row can be offered to EditDraftCommand.
        await desk.Sync.SynchronizeFolderAsync(desk.Account.Id, "INBOX", false);
        await desk.List.LoadEmailsForFolder("INBOX", desk.Account.Id);
        var received = Assert.Single(desk.List.Emails, e => e.Subject == invoice);
        // EditDraftCommand refuses a received message.
        Assert.False(desk.List.EditDraftCommand.CanExecute(received));
        // Cleared, so a composer resumed by the next call would show up here.
        reopened = null;
        await ((IAsyncRelayCommand<object?>)desk.List.EditDraftCommand).ExecuteAsync(received);
        await resumed;
        // If nothing was reopened, the first composer saves. Either way the received message must
        // not be replaced as a draft.
        await ((IAsyncRelayCommand)(reopened ?? composer).SaveDraftCommand).ExecuteAsync(null);
        // The invoice is still a single copy in the Inbox.
        Assert.Single(await DraftsAsync(invoice, "INBOX"));
    }

    [Fact]
    public async Task Draft_SavedSeveralTimes_LeavesOneCopyInDrafts_AndNoneInTrash_EvenAfterASaveRefusedForABadAddress()
    {
        await using var desk = await Desk.StartAsync();
        var subject = "Re: Quarterly report " + Guid.NewGuid().ToString("N")[..6];
        var composer = desk.Launch.CreateComposer(null!, "asha.rao@alvenix.test", subject, "<p>Figures below.</p>", desk.Account!);
        var save = (IAsyncRelayCommand)composer.SaveDraftCommand;

        // The first save happens before the Drafts folder has ever been synced.
        await save.ExecuteAsync(null);
        // Drafts synced once (the folder open in the main window), then saved again with the Inbox open.
        await desk.Store.SaveFoldersAsync(await desk.Accounts.GetServiceForAccount(desk.Account!.Id)!.GetFoldersAsync(), desk.Account.Id);
        await desk.Sync.SynchronizeFolderAsync(desk.Account.Id, "Drafts", false);
        // The second save comes after the sync.
        await save.ExecuteAsync(null);
        // A bare name with no @ is not an address, so this third save is refused with one error
        // titled "Draft not saved".
        composer.To = "Asha";
        await save.ExecuteAsync(null);
        composer.To = "asha.rao@alvenix.test";
        // Back to a valid address for a fourth save.
        await save.ExecuteAsync(null);

        Assert.Equal("Draft not saved", Assert.Single(desk.Ui.Errors).Item1);
        // Four saves with one refused leave one copy in Drafts. The empty Trash check shows
        // replaced drafts were not moved there.
        Assert.Single(await DraftsAsync(subject));
        Assert.Empty(await DraftsAsync(subject, "Trash"));
    }

    [Fact]
    public async Task Draft_RecipientLinesJoinedWithSemicolons_KeepEveryAddress_APartThatIsNoAddressIsRefused()
    {
        await using var desk = await Desk.StartAsync();
        var subject = "Crew call " + Guid.NewGuid().ToString("N")[..6];
        // The lines as contact lists write them into the composer.
        var composer = desk.Launch.CreateComposer(null!, "vikram.shah@alvenix.test; Asha Rao <asha.rao@alvenix.test>; ", subject, "<p>Eight sharp.</p>", desk.Account!);
        // Parts are joined by "; " or by ";" alone, and a trailing "; " leaves an empty last part.
        // The saved message keeps only the real addresses, in their given order.
        composer.Cc = "Meera Iyer <meera.iyer@alvenix.test>; billing@shop.example; ";
        // The comma inside the quoted display name stays within the quotes and doesn't split the
        // line.
        composer.Bcc = "\"Rao, Nikhil\" <nikhil.rao@example.net>;ravi@example.net";
        var save = (IAsyncRelayCommand)composer.SaveDraftCommand;

        await save.ExecuteAsync(null);

        Assert.Empty(desk.Ui.Errors);
        var saved = Assert.Single(await DraftsAsync(subject));
        // Only the addresses are compared, not display names.
        Assert.Equal(new[] { "vikram.shah@alvenix.test", "asha.rao@alvenix.test" }, saved.To.Mailboxes.Select(m => m.Address));
        Assert.Equal(new[] { "meera.iyer@alvenix.test", "billing@shop.example" }, saved.Cc.Mailboxes.Select(m => m.Address));
        Assert.Equal(new[] { "nikhil.rao@example.net", "ravi@example.net" }, saved.Bcc.Mailboxes.Select(m => m.Address));

        // The second part is a bare name, not an address, so the whole save is refused. The error
        // quotes the offending part.
        composer.Cc = "meera.iyer@alvenix.test; Meera";
        await save.ExecuteAsync(null);
        Assert.Equal(("Draft not saved", "Your draft couldn't be saved. 'Meera' doesn't look like an email address."), Assert.Single(desk.Ui.Errors));
        // The refused save left the earlier copy untouched; there is still just one.
        Assert.Single(await DraftsAsync(subject));
    }

    [Fact]
    public async Task Draft_Autosave_KeepsTheTypedTextAtOnce_ThenWaitsThirtySecondsBeforeTheNext()
    {
        await using var desk = await Desk.StartAsync();
        var subject = "Gutter notes " + Guid.NewGuid().ToString("N")[..6];
        // To and body start empty; autosave still acts on the first text change.
        var composer = desk.Launch.CreateComposer(null!, "", subject, "", desk.Account!);

        // The editor reports its HTML while the person types (here with a large file's link).
        await composer.HandleDraftTextChanged("<p><a href=\"https://files.example/plan\">plan.pdf</a></p><p>Clear the gutters before the rain.</p>");
        // The second change arrives moments after the first, inside the 30-second wait, so it
        // isn't saved yet.
        await composer.HandleDraftTextChanged("<p><a href=\"https://files.example/plan\">plan.pdf</a></p><p>Clear the gutters before the rain. Check the downpipe too.</p>");

        // The second edit is not yet saved, so the composer still reports unsaved work.
        Assert.True(composer.HasUnsavedWork);
        var saved = Assert.Single(await DraftsAsync(subject));
        // The saved copy holds the first text with the link, but not the sentence added by the
        // second change.
        Assert.Contains("<a href=\"https://files.example/plan\">plan.pdf</a></p><p>Clear the gutters before the rain.", saved.HtmlBody);
        Assert.DoesNotContain("downpipe", saved.HtmlBody);
    }

    // ---- large-file links -----------------------------------------------------------------------

    [Fact]
    public async Task LargeFile_PickedInCompose_IsUploaded_AndItsDownloadLinkGoesAboveTheBody()
    {
        await using var desk = await Desk.StartAsync();
        var composer = desk.Launch.CreateComposer(null!, "asha.rao@alvenix.test", "Drawings", "<p>See the drawings.</p>", desk.Account!);
        var file = Path.Combine(TestSetup.Home, "drawings-" + Guid.NewGuid().ToString("N")[..6] + ".pdf");
        // 300 × 1024 random bytes, which is 307,200 bytes, shown as 300 KB in the link line.
        var bytes = new byte[300 * 1024];
        Random.Shared.NextBytes(bytes);
        await File.WriteAllBytesAsync(file, bytes);
        // PickedFiles is what desk.Ui's file picker hands back when the command asks for a file.
        desk.Ui.PickedFiles = new List<string> { file };
        var addLargeFile = (IAsyncRelayCommand)composer.AddLargeFileCommand;
        Assert.True(composer.CanShareLargeFiles);

        // The server turns it away first: the person is told, and the body stays as it was.
        await StandIn.FaultAsync(new { path = "/portal/api/v1/me/large-files", kind = "not-available", times = 1 });
        // The fault set just before makes the large-file endpoint answer not-available once. The
        // body is captured to show the refusal leaves it unchanged.
        var before = composer.Body;
        await addLargeFile.ExecuteAsync(null);
        Assert.Equal(("File not shared", "TelnoTor can't send large files as links yet."), Assert.Single(desk.Ui.Errors));
        Assert.Equal(before, composer.Body);

        desk.Ui.Errors.Clear();
        // The fault was set for a single time, so this retry reaches the server and uploads.
        await addLargeFile.ExecuteAsync(null);

        Assert.Empty(desk.Ui.Errors);
        // The expiry is today plus LargeFileService.DefaultDays, in local time and in the format
        // the link line uses.
        var until = DateTimeOffset.UtcNow.AddDays(LargeFileService.DefaultDays).ToLocalTime().ToString("d MMM yyyy");
        // The link paragraph must start the body: a paperclip, the file's link, its size in
        // parentheses and the download-until date.
        var line = System.Text.RegularExpressions.Regex.Match(composer.Body,
            "^<p [^>]*>📎 <a href=\"(?<url>[^\"]+)\">" + Path.GetFileName(file) + "</a> <span [^>]*>\\(300 KB\\) — download until " + until + "</span></p>");
        Assert.True(line.Success, composer.Body);
        // The original body follows the new line unchanged.
        Assert.EndsWith(before, composer.Body);
        using var http = new HttpClient();
        // The href is HTML-encoded in the body, so it is decoded before the download, which must
        // return exactly the uploaded bytes.
        Assert.Equal(bytes, await http.GetByteArrayAsync(WebUtility.HtmlDecode(line.Groups["url"].Value)));
    }

    // ---- contact lists --------------------------------------------------------------------------

    [Fact]
    public async Task ContactLists_CompanyAndOwnListsGoOntoTheComposersLines_OwnListEditedAndDeletedLocally()
    {
        await using var desk = await Desk.StartAsync();
        using var http = new HttpClient();
        (await http.PutAsJsonAsync(StandIn.BaseUrl + "/_test/contact-lists", new[]
        {
            new { name = "Site crew", describe = "field", members = new[]
            {
                new { name = "Asha Rao", email = "asha.rao@alvenix.test" }, new { name = "Vikram Shah", email = "vikram.shah@alvenix.test" },
            } },
        })).EnsureSuccessStatusCode();
        // The composer's To already holds one member of the company list.
        var composer = desk.Launch.CreateComposer(null!, "vikram.shah@alvenix.test", "Roof", "", desk.Account!);
        // As ComposeWindow.ShowContactListsAsync opens the window.
        var lists = new ContactListsViewModel(new ContactListsService(StandIn.Log, StandIn.Tokens));
        // A picked list goes straight onto the composer's lines through AddContactList.
        lists.Picked += composer.AddContactList;
        await lists.LoadAsync();

        var crew = Assert.Single(lists.VisibleLists, l => l.IsCompany);
        lists.AddListToToCommand.Execute(crew);
        // Adding the company list to To appends only the member not already there, in
        // name-and-address form followed by "; ".
        Assert.Equal("vikram.shah@alvenix.test; Asha Rao <asha.rao@alvenix.test>; ", composer.To);
        lists.EditListCommand.Execute(crew);
        // Company lists can't be edited, so EditListCommand leaves IsEditing off.
        Assert.False(lists.IsEditing);

        lists.NewListCommand.Execute(null);
        lists.EditingName = "Suppliers";
        lists.EditingAddresses = "Meera Iyer <meera.iyer@alvenix.test>\nbilling at shop";
        await ((IAsyncRelayCommand)lists.SaveEditCommand).ExecuteAsync(null);
        // Each address line is checked. A line that isn't an address is named in Status, and the
        // list isn't saved.
        Assert.Equal("Not an email address: billing at shop", lists.Status);
        lists.EditingAddresses = "Meera Iyer <meera.iyer@alvenix.test>\nbilling@shop.example";
        await ((IAsyncRelayCommand)lists.SaveEditCommand).ExecuteAsync(null);
        var mine = Assert.Single(lists.VisibleLists, l => !l.IsCompany);
        lists.AddListToBccCommand.Execute(mine);
        // Both members of the new list go onto Bcc, with the display name kept where one was
        // given.
        Assert.Equal("Meera Iyer <meera.iyer@alvenix.test>; billing@shop.example; ", composer.Bcc);

        lists.EditListCommand.Execute(mine);
        lists.EditingAddresses = "billing@shop.example";
        await ((IAsyncRelayCommand)lists.SaveEditCommand).ExecuteAsync(null);
        // A new service reads own lists from local storage, which shows the edit was saved: same
        // name, one address left.
        var kept = Assert.Single(new ContactListsService(StandIn.Log, StandIn.Tokens).MyLists);
        Assert.Equal("Suppliers", kept.Name);
        Assert.Equal(new[] { "billing@shop.example" }, kept.Addresses);

        // Deleting removes the own list from view and from storage, leaving only the company list.
        await ((IAsyncRelayCommand<ContactList>)lists.DeleteListCommand).ExecuteAsync(lists.VisibleLists.Single(l => !l.IsCompany));
        Assert.Equal(new[] { "Site crew" }, lists.VisibleLists.Select(l => l.Name));
        Assert.Empty(new ContactListsService(StandIn.Log, StandIn.Tokens).MyLists);
    }

    // ---- contacts and the company directory -----------------------------------------------------

    [Fact]
    public async Task Contacts_SearchFindsMailAndDirectoryPeople_EmailingOneOpensAComposerOncePaid()
    {
        await using var desk = await Desk.StartAsync();
        // A sender outside the company delivered into the Inbox, so search can find that person
        // from mail.
        await DeliverFromAsync("Nikhil Rao", "nikhil.rao@example.net", "Tiles " + Guid.NewGuid().ToString("N")[..6]);
        await desk.SelectInboxAsync();
        var contacts = new ContactsViewModel(desk.Settings, desk.Store, desk.Directory, StandIn.Log);
        // MainViewModel's handler: a composer addressed to the contact, where CanCompose allows it.
        var opened = new List<ComposeViewModel>();
        // The handler repeats MainViewModel's check: no composer without an account or while
        // Identity.CanSendMail is false.
        contacts.RequestCompose += contact =>
        {
            if (desk.Account == null || !desk.Identity.CanSendMail) return;
            opened.Add(desk.Launch.CreateComposer(null!, ReplyRecipients.Format(new[] { new MailboxAddress(contact.Name, contact.EmailAddress) }) + "; ", "", null!, desk.Account));
        };

        contacts.SearchText = "rao";
        // The search runs in the background. UntilAsync polls until at least two results are in
        // and loading has stopped.
        await RecordsRig.UntilAsync(() => Task.FromResult(contacts.Contacts.Count >= 2 && !contacts.IsLoading ? "" : null));
        // The person found in mail is listed before the one from the directory.
        Assert.Equal(new[] { ("nikhil.rao@example.net", "From your mail"), ("asha.rao@alvenix.test", "Directory") },
            contacts.Contacts.Select(c => (c.EmailAddress, c.SourceLabel)));

        var asha = contacts.Contacts.Single(c => c.IsFromDirectory);
        contacts.EmailContactCommand.Execute(asha);
        // Before paying, CanSendMail is false and no composer opens.
        Assert.Empty(opened);

        await desk.PayAsync();
        contacts.EmailContactCommand.Execute(asha);
        // After PayAsync the same command opens one composer, its To holding the directory person
        // followed by "; ".
        Assert.Equal("Asha Rao <asha.rao@alvenix.test>; ", Assert.Single(opened).To);

        // Typing "nik" after her in To, as ComposeWindow.SetUpSuggestions asks and picks: the contact takes the typed part's place, once.
        var composer = opened[0];
        composer.To += "nik";
        // Suggestions for the To line include the mail contact matching the typed fragment.
        var nikhil = Assert.Single(await composer.SuggestContactsAsync(AddressLine.To), c => c.EmailAddress == "nikhil.rao@example.net");
        // PickContact returns a new line in which the contact replaces the typed fragment,
        // followed by "; ". It doesn't set composer.To itself, as the next assert shows.
        Assert.Equal("Asha Rao <asha.rao@alvenix.test>; Nikhil Rao <nikhil.rao@example.net>; ", ComposeViewModel.PickContact(nikhil, composer.To));
        Assert.Equal("Asha Rao <asha.rao@alvenix.test>; nik", composer.To);
        // When the contact is already on the line, the typed fragment is dropped and the contact
        // isn't added a second time.
        Assert.Equal("Asha Rao <asha.rao@alvenix.test>; Nikhil Rao <nikhil.rao@example.net>; ",
            ComposeViewModel.PickContact(nikhil, "Asha Rao <asha.rao@alvenix.test>; Nikhil Rao <nikhil.rao@example.net>; rao"));
    }

    // ---- profile photo --------------------------------------------------------------------------

    [Fact]
    public async Task ProfilePhoto_Set_IsUploadedAndKeptOnThisDevice_Removed_IsGoneFromBoth()
    {
        await using var desk = await Desk.StartAsync(addAccount: false);
        // Only the decoded bytes matter here; they are compared after upload, on the server and on
        // disk.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        // As DesktopServices registers it, with the picker handing back a cropped picture.
        var photos = new ProfilePhotoManager(new ProfilePhotoApiService(desk.Identity, StandIn.Log, StandIn.Tokens), new PickedPhoto(png), StandIn.Log);
        using var http = new HttpClient();
        // The server serves each user's photo at this path, keyed by the user's address.
        var onServer = StandIn.BaseUrl + "/portal/api/v1/photos/" + Me;

        // SetAsync uploads the picture and keeps a local copy, returning that copy's path.
        var path = await photos.SetAsync();
        Assert.EndsWith(".png", path);
        Assert.Equal(png, await File.ReadAllBytesAsync(path!));
        using (var answer = await http.GetAsync(onServer))
        {
            Assert.Equal("image/png", answer.Content.Headers.ContentType?.MediaType);
            Assert.Equal(png, await answer.Content.ReadAsByteArrayAsync());
        }
        // LoadAsync returns the same local path that SetAsync returned.
        Assert.Equal(path, await photos.LoadAsync());

        await photos.DeleteAsync();
        // Deleting empties the local photo folder, and the server then answers 404 for the user.
        Assert.Empty(Directory.GetFiles(ProfilePhotoManager.DefaultFolder()));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(onServer)).StatusCode);
        Assert.Null(await photos.LoadAsync());
    }

    /// <summary>
    /// Returns the bytes it was built with instead of showing a picker.
    /// </summary>
    private sealed class PickedPhoto(byte[] bytes) : IProfilePhotoService
    {
        public Task<byte[]?> PickAndCropAsync() => Task.FromResult<byte[]?>(bytes);
    }

    /// <summary>The copies of a message with this subject in the tester's Drafts folder (or another) on dovecot.</summary>
    private static async Task<List<MimeMessage>> DraftsAsync(string subject, string folder = "Drafts")
    {
        using var client = new ImapClient();
        await client.ConnectAsync("127.0.0.1", 1143, SecureSocketOptions.None);
        await client.AuthenticateAsync(Me, MyPassword);
        var drafts = await client.GetFolderAsync(folder);
        // A read-only open, so checking the folder leaves its messages as they were.
        await drafts.OpenAsync(FolderAccess.ReadOnly);
        var found = new List<MimeMessage>();
        // The subject search matches by substring; the random suffix keeps other runs' messages
        // out.
        foreach (var uid in await drafts.SearchAsync(SearchQuery.SubjectContains(subject)))
            found.Add(await drafts.GetMessageAsync(uid));
        return found;
    }

    /// <summary>A message from someone outside the company arriving in the tester's INBOX.</summary>
    private static async Task DeliverFromAsync(string name, string address, string subject)
    {
        // Appended directly into the tester's Inbox with the outside address as sender, so it
        // counts as mail from that person.
        var message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = "The tiles arrive Thursday." } };
        message.From.Add(new MailboxAddress(name, address));
        message.To.Add(MailboxAddress.Parse(Me));
        using var client = new ImapClient();
        await client.ConnectAsync("127.0.0.1", 1143, SecureSocketOptions.None);
        await client.AuthenticateAsync(Me, MyPassword);
        await client.Inbox.AppendAsync(message);
        await client.DisconnectAsync(true);
    }
}
