/*
 * Tests out-of-office, server-side mail rules and sender blocking by running their view models'
 * commands, then checking three things: the view model state, the portal lists that PortalAsync
 * reads back from StandIn's /_test/state, and, for rules and blocks, where real mail lands in the
 * IMAP mailbox. Each test starts a Desk, builds the window's view model on its services, and
 * drives it as clicks would. Order matters: the portal is written only once consent is given, and
 * services are refreshed before their window is built. The helpers at the end wire an
 * OutOfOfficeService and a mail list whose block-sender action hands its dialog to a test
 * callback.
 */
using System.Text.Json.Nodes;
using AlveNix.Core.enums;
using AlveNix.Core.Factories;
using AlveNix.Core.Models;
using AlveNix.Core.OutOfOffice;
using AlveNix.Core.Rules;
using AlveNix.Core.Services;
using AlveNix.Core.ViewModels;
using CommunityToolkit.Mvvm.Input;
using Xunit;

namespace AlveNix.Tests;

/// <summary>
/// Out of office, server-side rules and blocking a sender, through their windows' view models wired
/// as DesktopServices and SettingsView wire them, against the company stand-in and the mailbox.
/// </summary>
public partial class ViewModelJobsTests
{
    // ---- out of office --------------------------------------------------------------------------

    [Fact]
    public async Task OutOfOffice_SavedOnceAgreed_RunsOnThePortal_AndTheMainBarTurnsItOff()
    {
        // Desk.StartAsync resets StandIn first and adds the account, so every portal list asserted
        // below starts empty for this test.
        await using var desk = await Desk.StartAsync();
        var service = OutOfOffice(desk);
        // The bar and the window share one service, so a save or a turn-off made through one shows
        // up on the other without the test telling it.
        var bar = new OutOfOfficeBarViewModel(service, desk.Ui, desk.Ui);
        // As the Settings card opens the window: the portal's settings fetched first.
        Assert.Null(await service.RefreshAsync());
        // The window is given the setting fetched for Me, with the feature switched on and a
        // message, but no consent yet.
        var window = new OutOfOfficeViewModel(service, desk.Account!, service.For(Me)) { IsOn = true, ExternalMessage = "Away until Monday." };
        var closed = false;
        // The flag lets the test tell a save that finished and closed the window from one stopped
        // by validation.
        window.RequestClose += () => closed = true;

        // A save without ConsentGiven must stop with error text and write nothing, so the portal
        // list stays empty.
        await ((IAsyncRelayCommand)window.SaveCommand).ExecuteAsync(null);
        Assert.Equal("Tick the box to agree, or choose Cancel.", window.ErrorText);
        Assert.Empty(await PortalAsync("outOfOffice"));

        // With consent the same window saves, closes, and creates exactly one portal row.
        window.ConsentGiven = true;
        await ((IAsyncRelayCommand)window.SaveCommand).ExecuteAsync(null);
        Assert.True(closed);
        var row = Assert.Single(await PortalAsync("outOfOffice"))!;
        Assert.True((bool)row["enabled"]!);
        Assert.Equal("Away until Monday.", (string?)row["externalMessage"]);
        // The row carries the account's IMAP password under "server", so turning off or removing
        // the account must also take this out.
        Assert.Equal(MyPassword, (string?)row["server"]!["password"]);
        Assert.True(bar.IsVisible);
        Assert.Equal("Out of office is on.", bar.Text);

        // Turning off keeps the row but sets enabled to false and drops the "server" object, and
        // with it the stored password.
        await ((IAsyncRelayCommand)bar.TurnOffCommand).ExecuteAsync(null);
        row = Assert.Single(await PortalAsync("outOfOffice"))!;
        Assert.False((bool)row["enabled"]!);
        Assert.Null(row["server"]);
        Assert.False(bar.IsVisible);

        // On again, then the account removed in Settings ("Yes"): its setting leaves the portal, and the bar goes.
        await ((IAsyncRelayCommand)window.SaveCommand).ExecuteAsync(null);
        Assert.True(bar.IsVisible);
        // The out-of-office service is passed last, so removing the account reaches its portal row
        // and the bar.
        var settings = new SettingsViewModel(desk.Accounts, new ImapClientFactory(), new AnsweringUi(), desk.Ui, StandIn.Log, desk.Identity,
            new PortalApiService(StandIn.Log, StandIn.Tokens), StandIn.Ui, service);
        // The command takes the account itself as its parameter.
        await ((IAsyncRelayCommand)settings.RemoveAccountCommand).ExecuteAsync(desk.Account);
        Assert.Empty(await PortalAsync("outOfOffice"));
        Assert.False(bar.IsVisible);
        // None of the steps above may have shown an error.
        Assert.Empty(desk.Ui.Errors);
    }

    [Fact]
    public async Task OutOfOffice_ForAMicrosoftAccount_IsRefusedWithOutlooksWay_AndNothingReachesThePortal()
    {
        // No account is added; the window gets an account built only in memory, never saved.
        await using var desk = await Desk.StartAsync(addAccount: false);
        var outlook = new EmailAccount
        {
            EmailAddress = "tester@contoso.example", AccountType = EmailAccountType.Office365, MicrosoftRefreshToken = "refresh-token",
        };
        // The window gets no existing setting, and IsOn and consent are already set, so only the
        // account type can stop the save.
        var window = new OutOfOfficeViewModel(OutOfOffice(desk), outlook, null) { IsOn = true, ConsentGiven = true };

        await ((IAsyncRelayCommand)window.SaveCommand).ExecuteAsync(null);

        Assert.Equal("For a Microsoft account, set automatic replies in Outlook for now: Outlook on the web → Settings → Mail → Automatic replies.",
            window.ErrorText);
        // The refusal comes before any portal call, so the list stays empty.
        Assert.Empty(await PortalAsync("outOfOffice"));
    }

    // ---- server-side mail rules -----------------------------------------------------------------

    [Fact]
    public async Task MailRules_SavedWithoutConsent_StayOnTheDevice_OnceAgreed_RunOnThePortal_OnNewMailAndBlockedSenders()
    {
        await using var desk = await Desk.StartAsync();
        // As Settings → Rules opens the window: the server's rule sets fetched first.
        var server = new ServerRulesService(StandIn.Log, StandIn.Tokens);
        // Refreshing before the view model is built mirrors the window opening, and the same
        // service later answers RunsOnServer.
        await server.RefreshAsync();
        // This JSON file is the device-local rule store; the blocked-senders service below opens a
        // second store on the same path.
        var rules = new MailRulesViewModel(new MailRuleStore(Path.Combine(desk.AccountsFolder, "mail-rules.json")), desk.Store, desk.Account!, server);
        await rules.LoadFoldersAsync();
        // True here means the user has not yet agreed to rules running on the server.
        Assert.True(rules.ShowServerConsent);

        rules.NewCommand.Execute(null);
        rules.Name = "Invoices";
        rules.SubjectContains = "invoice";
        rules.MoveToFolder = "Archive";
        // Without consent the rule is saved locally only, so it shows in Rules while ruleSets
        // stays empty.
        await ((IAsyncRelayCommand)rules.SaveCommand).ExecuteAsync(null);
        Assert.Equal("Invoices", Assert.Single(rules.Rules).Name);
        Assert.Empty(await PortalAsync("ruleSets"));

        // Setting ServerConsent alone triggers the upload, with no save command, so the test then
        // waits for the set to appear.
        rules.ServerConsent = true;
        var set = await RecordsRig.UntilAsync(async () => (await PortalAsync("ruleSets")).SingleOrDefault());
        // The rule's condition reaches the portal as subjectContains on the set's first rule.
        Assert.Equal("invoice", (string?)set["rules"]![0]!["subjectContains"]);
        // The set holds the IMAP password so the server can reach the mailbox itself.
        Assert.Equal(MyPassword, (string?)set["imap"]!["password"]);
        // The lambda maps true to "" and false to null, because the wait treats null as "not yet".
        await RecordsRig.UntilAsync(() => Task.FromResult(server.RunsOnServer(desk.Account!) ? "" : null));
        Assert.Equal("Rules run on the TelnoTor server every minute — also when your apps are closed.", rules.ServerStatus);

        // A sender blocked in Settings → Blocked senders; then new mail, which the server handles within a minute or so.
        var token = Guid.NewGuid().ToString("N")[..8];
        // This store points at the same file as the rules window's store, and the view model gets
        // the same ServerRulesService.
        var blocked = new BlockedSendersViewModel(new BlockedSendersService(new MailRuleStore(Path.Combine(desk.AccountsFolder, "mail-rules.json")), StandIn.Log, StandIn.Tokens), desk.Account!, server);
        blocked.NewEntry = $"offers-{token}@spam.example";
        await ((IAsyncRelayCommand)blocked.AddCommand).ExecuteAsync(null);
        Assert.Null(blocked.Error);
        // One message comes from the blocked sender, the other matches the invoice rule from a
        // different sender; the server must sort both.
        await MailWorld.ArriveAsync($"offers-{token}@spam.example", $"You won {token}", "Click here.");
        await MailWorld.ArriveAsync("billing@shop.example", $"Your invoice {token}", "Attached.");
        // 300 tries at 500 ms each gives the server up to about 150 s per folder.
        await Mailbox.WaitForAsync("Junk", $"You won {token}", tries: 300);
        await Mailbox.WaitForAsync("Archive", $"Your invoice {token}", tries: 300);

        // Deleting the last rule takes the set, and the password with it, off the server.
        await ((IAsyncRelayCommand<MailRule?>)rules.DeleteCommand).ExecuteAsync(rules.Rules[0]);
        Assert.Empty(await PortalAsync("ruleSets"));
        Assert.Null(rules.Error);
    }

    // ---- block a sender from a message row ------------------------------------------------------

    [Fact]
    public async Task BlockSender_FromAMessageRow_IsBlockedOnThePortal_ShownInBlockedSenders_AndItsMailMovesToJunk()
    {
        // The mail is placed before Desk starts, so the first inbox sync already holds it.
        var token = Guid.NewGuid().ToString("N")[..8];
        var spammer = $"offers-{token}@spam.example";
        // The sender carries a display name, so blocking must pull the bare address out of "Offers
        // <...>".
        await MailWorld.ArriveAsync($"Offers <{spammer}>", $"You won {token}", "Click here.");
        await using var desk = await Desk.StartAsync();
        await desk.SelectInboxAsync();
        // The dialog callback waits for the count of existing mail, checks it reads 1, presses
        // Block, and expects no error.
        var list = BlockingList(desk, out _, async dialog =>
        {
            await RecordsRig.UntilAsync(() => Task.FromResult(dialog.HasExisting ? "" : null));
            Assert.Equal("Also move the 1 message already in my Inbox from them to Junk", dialog.MoveExistingText);
            await ((IAsyncRelayCommand)dialog.BlockCommand).ExecuteAsync(null);
            Assert.Null(dialog.Error);
        });

        // The command takes the list row of the spam message as its parameter.
        await ((IAsyncRelayCommand<object?>)list.BlockSenderCommand).ExecuteAsync(desk.List.Emails.Single(e => e.Subject == $"You won {token}"));

        var onPortal = Assert.Single(await PortalAsync("personalBlocks"))!;
        Assert.Equal(spammer, (string?)onPortal["value"]);
        // WillBlock reads the local state, which must agree with the portal entry checked above.
        Assert.True(list.WillBlock(desk.Account!.Id, spammer));
        await Mailbox.WaitForAsync("Junk", $"You won {token}");
        // Settings → Blocked senders on another device fills in from the portal.
        var settings = new BlockedSendersViewModel(
            new BlockedSendersService(new MailRuleStore(Path.Combine(desk.AccountsFolder, "other-device.json")), StandIn.Log, StandIn.Tokens), desk.Account);
        Assert.Equal(spammer, (await RecordsRig.UntilAsync(() => Task.FromResult(settings.Entries.FirstOrDefault()))).Value);

        // "Not junk" on it in Junk, from the row menu, offers to unblock; "Yes" takes the block off.
        await desk.Sync.SynchronizeFolderAsync(desk.Account.Id, "Junk", false);
        await list.LoadEmailsForFolder("Junk", desk.Account.Id);
        // Answer true makes AskQuestionAsync say yes to the offer to unblock.
        desk.Ui.Answer = true;
        await ((IAsyncRelayCommand<object?>)list.NotJunkCommand).ExecuteAsync(list.Emails.Single(e => e.Subject == $"You won {token}"));
        await Mailbox.WaitForAsync("INBOX", $"You won {token}");
        Assert.False(list.WillBlock(desk.Account.Id, spammer));
        // Unblocking clears the portal entry as well as the local block.
        Assert.Empty(await PortalAsync("personalBlocks"));
        Assert.Empty(desk.Ui.Errors);
    }

    [Fact]
    public async Task BlockSender_SomeoneInTheCompanyDirectory_IsRefusedWithTheCodesMessage_AndNothingIsBlocked()
    {
        var token = Guid.NewGuid().ToString("N")[..8];
        await MailWorld.ArriveAsync("Sam Partner <sam@partner-build.example>", $"Drawings {token}", "Revised drawings attached.");
        await using var desk = await Desk.StartAsync();
        await desk.SelectInboxAsync();
        // The dialog is captured so its disabled state can be checked after the command returns.
        BlockSenderViewModel? shown = null;
        var list = BlockingList(desk, out var blocks, async dialog =>
        {
            shown = dialog;
            // The callback only waits until the dialog is disabled and never presses Block.
            await RecordsRig.UntilAsync(() => Task.FromResult(dialog.IsDisabled ? "" : null));
        });
        // The sender is added to the company directory after Desk.StartAsync, whose reset runs
        // first.
        await StandIn.PostAsync("/_test/directory", new { email = "sam@partner-build.example", name = "Sam Partner" });
        await ((IAsyncRelayCommand<object?>)list.BlockSenderCommand).ExecuteAsync(desk.List.Emails.Single(e => e.Subject == $"Drawings {token}"));

        Assert.Equal(BlockGuard.ColleagueReason, shown!.DisabledReason);
        // The block command must refuse to run while the dialog is disabled.
        Assert.False(shown.BlockCommand.CanExecute(null));
        // Neither the local service nor the portal holds a block for the user.
        Assert.Empty(blocks.PersonalFor(Me));
        Assert.Empty(await PortalAsync("personalBlocks"));
    }

    // ---- wiring, as DesktopServices does it -----------------------------------------------------

    private static OutOfOfficeService OutOfOffice(Desk desk) =>
        new(new OutOfOfficeApiClient(StandIn.Log, StandIn.Tokens), desk.Accounts, desk.Identity, StandIn.Log);

    /// <summary>The mail list with the row's "Block sender…" joined to BlockSenderActions and a dialog the test answers.</summary>
    private static EmailListViewModel BlockingList(Desk desk, out BlockedSendersService blocks, Func<BlockSenderViewModel, Task> answer)
    {
        // One store feeds both the blocked-senders service and BlockSenderActions, so both see the
        // same local blocks.
        var store = new MailRuleStore(Path.Combine(desk.AccountsFolder, "mail-rules.json"));
        blocks = new BlockedSendersService(store, StandIn.Log, StandIn.Tokens);
        // The actions get their own ServerRulesService, but the desk's directory and sync, which
        // the colleague check and the move to Junk use.
        var actions = new BlockSenderActions(desk.Accounts, desk.Store, blocks, store, desk.Ui, StandIn.Log,
            new ServerRulesService(StandIn.Log, StandIn.Tokens), desk.Identity, desk.Directory, desk.Sync, new AnsweredBlockDialog(answer));
        // The list is built with the blocked-senders service and the actions, which is what makes
        // its Block sender and Not junk commands work.
        return new EmailListViewModel(desk.Store, desk.Accounts, desk.Ui, desk.Ui, StandIn.Log, new BackgroundJobManager(StandIn.Log),
            desk.Pane, blocks, null, actions);
    }

    private sealed class AnsweredBlockDialog(Func<BlockSenderViewModel, Task> answer) : IBlockSenderDialog
    {
        /// <summary>
        /// The returned task is the test callback's own task, so the block command continues only
        /// after the test has answered the dialog.
        /// </summary>
        public Task ShowBlockSenderAsync(BlockSenderViewModel viewModel) => answer(viewModel);
    }

    /// <summary>One of the company stand-in's lists, read back from its state.</summary>
    private static async Task<JsonArray> PortalAsync(string list)
    {
        using var http = new HttpClient();
        // If the state has no list by that name, AsArray runs on null and throws, so a wrong name
        // fails the test instead of reading as empty.
        return JsonNode.Parse(await http.GetStringAsync(StandIn.BaseUrl + "/_test/state"))![list]!.AsArray();
    }
}
