/*
 * Tests the mail-rule decisions as plain static calls, then through the services built on them.
 * MailRuleLogic.Plan picks the Inbox UIDs a run should see, measured against a stored mark.
 * Evaluate turns block lists and ordered rules into one RuleOutcome, and Matches checks a single
 * rule. BlockList decides what a block entry hits, and BlockGuard decides what may be blocked at
 * all. The undo-send tests each use a new LiteDbDataStore file, and the last test runs
 * MailRulesService end to end on the mail server that StandIn.ResetAsync clears.
 */
using AlveNix.Core.enums;
using AlveNix.Core.Helpers;
using AlveNix.Core.Models;
using AlveNix.Core.Rules;
using AlveNix.Core.Services;
using Xunit;

namespace AlveNix.Tests;

/// <summary>
/// The decisions the mail jobs rest on: which new Inbox mail the rule runner looks at, what the
/// rules and block lists do with a message, who may be blocked, and when a sent message can still
/// be taken back. Then the rules job itself against the mail stand-in.
/// </summary>
public class RulesTests
{
    /// <summary>
    /// Builds a fresh incoming message to one fixed recipient; only the sender, subject and read
    /// state vary.
    /// </summary>
    private static EmailMessage Mail(string from, string subject = "Hello", bool read = false) =>
        new() { From = from, To = "tester@alvenix.test", Subject = subject, IsRead = read };

    /// <summary>
    /// Builds a rule with only the named conditions and actions set; every other field keeps its
    /// default.
    /// </summary>
    private static MailRule Rule(string? from = null, string? subject = null, string? moveTo = null,
        bool markRead = false, bool stop = false) =>
        new() { FromContains = from, SubjectContains = subject, MoveToFolder = moveTo, MarkAsRead = markRead, StopAfterThis = stop };

    [Fact]
    public void Plan_FirstPassSetsTheBaseline_ThenTakesNewUidsInOrder_AndRestartsOnARenumberedInbox()
    {
        // First pass: what is already there is left alone.
        var (todo, mark) = MailRuleLogic.Plan(null, new uint[] { 3, 7, 5 });
        Assert.Empty(todo);
        // The mark becomes the highest UID present: 7 from 3, 7, 5, not the last one listed.
        Assert.Equal(7u, mark);
        // An empty Inbox on the first pass gives mark 0.
        Assert.Equal(0u, MailRuleLogic.Plan(null, Array.Empty<uint>()).Mark);

        // Later passes: only what is above the mark, oldest first.
        (todo, mark) = MailRuleLogic.Plan(7, new uint[] { 12, 5, 9, 7 });
        // From 12, 5, 9, 7 with mark 7: 5 and 7 are at or below the mark, so 9 and 12 come back in
        // ascending order, and 12 is the new mark.
        Assert.Equal(new uint[] { 9, 12 }, todo);
        Assert.Equal(12u, mark);

        // An emptied Inbox keeps the mark; a renumbered one (all below it) starts again from its top.
        Assert.Equal(12u, MailRuleLogic.Plan(12, Array.Empty<uint>()).Mark);
        (todo, mark) = MailRuleLogic.Plan(12, new uint[] { 1, 4 });
        // With 1 and 4 both under mark 12, the Inbox counts as renumbered: nothing runs and the
        // mark drops to 4.
        Assert.Empty(todo);
        Assert.Equal(4u, mark);
    }

    [Fact]
    public void Evaluate_ABlockBeatsEveryRule_MovingTheMessageToJunkMarkedRead()
    {
        var blocked = new[] { new BlockedSenderEntry { Value = "@spam.example" } };
        var rules = new[] { Rule(from: "spam", moveTo: "Archive") };

        // The rule would also match, since 'spam' is in the sender, yet the block decides the
        // outcome.
        var outcome = MailRuleLogic.Evaluate(null, blocked, rules, Mail("Promo <deals@spam.example>"));

        Assert.True(outcome.ToJunk);
        Assert.True(outcome.MarkRead);
        // A move to Junk is signalled by ToJunk alone, so MoveTo stays null.
        Assert.Null(outcome.MoveTo);
        // Mark-read is asked for only when the message is still unread.
        Assert.False(MailRuleLogic.Evaluate(null, blocked, rules, Mail("deals@spam.example", read: true)).MarkRead);
    }

    [Fact]
    public void Evaluate_FirstMovingRuleWins_LaterOnesMayMarkRead_UntilOneStopsTheList()
    {
        // The disabled first rule is skipped and the second sets the folder. The third matches but
        // can't change the folder. The fourth adds mark-read and stops the list before the fifth
        // is reached.
        var rules = new List<MailRule>
        {
            new() { FromContains = "acme", MoveToFolder = "Archive", Enabled = false, StopAfterThis = false },
            Rule(from: "acme", moveTo: " Invoices "),
            Rule(subject: "invoice", moveTo: "Later"),
            Rule(subject: "invoice", markRead: true, stop: true),
            Rule(from: "acme", moveTo: "Never", markRead: true),
        };

        var outcome = MailRuleLogic.Evaluate(null, null, rules, Mail("billing@acme.example", "Invoice 17"));
        // The folder comes back trimmed, and the outcome compares by value.
        Assert.Equal(new RuleOutcome("Invoices", MarkRead: true), outcome);

        // Nothing matches: no work at all.
        Assert.Same(RuleOutcome.None, MailRuleLogic.Evaluate(null, null, rules, Mail("friend@example.net", "Lunch")));
    }

    [Fact]
    public void Matches_EveryFilledConditionMustHold_AndARuleWithoutOneMatchesNothing()
    {
        // FromContains lists comma-separated alternatives, and the text compares without regard to
        // case, so GLOBEX and REPORT still match.
        var rule = new MailRule
        {
            FromContains = "acme, globex", SubjectContains = "report", ToOrCcContains = "team@", OnlyWithAttachments = true,
        };
        var email = new EmailMessage
        {
            From = "Anna <anna@GLOBEX.example>", To = "me@alvenix.test", Cc = "team@alvenix.test",
            Subject = "Weekly REPORT", HasAttachments = true,
        };

        Assert.True(MailRuleLogic.Matches(rule, email));
        email.HasAttachments = false;
        Assert.False(MailRuleLogic.Matches(rule, email));
        email.HasAttachments = true;
        // 'team@' is only in Cc, so clearing Cc breaks the To-or-Cc condition.
        email.Cc = "";
        Assert.False(MailRuleLogic.Matches(rule, email));
        // A rule with actions but no condition matches nothing, not everything.
        Assert.False(MailRuleLogic.Matches(new MailRule { MoveToFolder = "Archive" }, email));
    }

    [Fact]
    public void BlockList_AddressEntriesMatchOneSender_DomainEntriesTheDomainAndItsSubdomains_CompanyFirst()
    {
        // Only the address parts are compared; display names, quotes and case are ignored.
        Assert.True(BlockList.Matches("Spam King <KING@Spam.example>", "\"King\" <king@spam.example>"));
        Assert.False(BlockList.Matches("king@spam.example", "queen@spam.example"));
        // A domain entry covers its subdomains but not a different domain that only ends in the
        // same letters.
        Assert.True(BlockList.Matches("spam.example", "x@mail.spam.example"));
        Assert.False(BlockList.Matches("@spam.example", "x@notspam.example"));

        var company = new[] { new CompanyBlockEntry { Value = "@spam.example", Reason = "Phishing" } };
        var person = new[] { new BlockedSenderEntry { Value = "king@spam.example" }, new BlockedSenderEntry { Value = "@ads.example" } };
        // The sender is on both lists; the company entry wins and carries its reason along.
        Assert.Equal(new BlockMatch(BlockSource.Company, "@spam.example", "Phishing"), BlockList.Find(company, person, "king@spam.example"));
        Assert.Equal(new BlockMatch(BlockSource.Person, "@ads.example", null), BlockList.Find(company, person, "Ads <a@ads.example>"));
        Assert.Null(BlockList.Find(company, person, "friend@example.net"));
        // A group name with no address inside matches nothing.
        Assert.Null(BlockList.Find(company, person, "undisclosed-recipients:;"));
    }

    [Fact]
    public void BlockGuard_RefusesColleaguesOwnAddressesAndPublicDomains()
    {
        // Builds the guard from the device's own addresses and the signed-in user's address; one
        // of the device addresses is on a public domain.
        var guard = BlockGuard.For(new[] { "tester@alvenix.test", "me@gmail.com" }, "tester@alvenix.test");

        Assert.Equal(BlockGuard.ColleagueReason, guard.CheckAddress("Asha Rao <asha@alvenix.test>"));
        // A subdomain of the colleagues' domain is refused as well.
        Assert.Equal(BlockGuard.ColleagueReason, guard.CheckAddress("bot@mail.alvenix.test"));
        Assert.Equal(BlockGuard.ColleagueReason, guard.CheckDomain("@alvenix.test"));
        Assert.Equal(BlockGuard.OwnAddressReason, guard.CheckAddress("me@gmail.com"));
        Assert.Equal(BlockGuard.PublicDomainReason, guard.CheckDomain("gmail.com"));
        // One person at a public domain may still be blocked; only the whole domain is refused.
        Assert.Null(guard.CheckAddress("someone@gmail.com"));
        Assert.Null(guard.CheckDomain("spam.example"));
    }

    [Fact]
    public async Task UndoSend_WithinTheDelay_TakesTheMessageBackAsADraft()
    {
        // Each test gets its own store file, so rows from other tests can't appear.
        using var store = await OutboxStoreAsync();
        var undo = new UndoSendService(store);
        var released = 0;
        undo.Released += _ => released++;

        var pending = await undo.QueueAsync(OutgoingRow("Sent too soon"), 30);

        Assert.True(undo.IsHeld(pending!.EmailId));
        // A range rather than exactly 30, because a second may pass between queueing and this
        // read.
        Assert.InRange(pending.SecondsRemaining, 29, 30);
        // Undoing within the hold ends the hold, puts the row back to Draft and never raises
        // Released.
        Assert.True(await undo.TryUndoAsync(pending.EmailId));
        Assert.False(undo.HasPending);
        Assert.Equal(SendStatus.Draft, (await store.GetEmailByIdAsync(pending.EmailId))!.Status);
        Assert.Equal(0, released);
    }

    [Fact]
    public async Task UndoSend_AfterTheDelay_TheMessageIsReleased_AndOnceClaimedItCanNoLongerBeUndone()
    {
        using var store = await OutboxStoreAsync();
        var undo = new UndoSendService(store);
        var released = new TaskCompletionSource<string>();
        undo.Released += id => released.TrySetResult(id);

        // Queues with a one-second hold; the test then waits up to five seconds for Released to
        // name this row.
        var pending = await undo.QueueAsync(OutgoingRow("On its way"), 1);

        Assert.Equal(pending!.EmailId, await released.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.False(undo.IsHeld(pending.EmailId));
        Assert.False(await undo.TryUndoAsync(pending.EmailId));

        // Held again, but the outbox claimed the row meanwhile: the send wins.
        var row = (await store.GetEmailByIdAsync(pending.EmailId))!;
        // Hold starts a new undo window for a row that is already in the store.
        undo.Hold(row, 30);
        // The outbox claims a row by moving it from Outbox to Sending. After that, undo is refused
        // and the status stays Sending.
        Assert.True(await store.TryTransitionStatusAsync(row.Id, SendStatus.Outbox, SendStatus.Sending));
        Assert.False(await undo.TryUndoAsync(row.Id));
        Assert.Equal(SendStatus.Sending, (await store.GetEmailByIdAsync(row.Id))!.Status);
    }

    [Fact]
    public async Task RulesJob_ARuleMovesArrivingMail_AndABlockedSendersMailLandsInJunkRead()
    {
        // Clears the shared mail server so that messages from earlier runs don't count.
        await StandIn.ResetAsync();
        await using var mail = await MailWorld.OpenAsync();
        var ruleStore = new MailRuleStore(Path.Combine(mail.Folder, "mail-rules.json"));
        var runner = new MailRulesService(ruleStore, mail.Data, mail.Accounts, mail.Sync, StandIn.Log);
        // An eight-character token keeps this run's subject and sender unique.
        var token = Guid.NewGuid().ToString("N")[..8];
        var ruled = $"Site diary {token}";
        var spammer = $"offers-{token}@spam.example";

        // The rule matches a fragment inside the arriving subject, not the whole subject.
        ruleStore.Save(new MailRule { AccountId = mail.Account.Id, Name = "Diaries", SubjectContains = $"diary {token}", MoveToFolder = "Archive" });
        var blocks = new BlockedSendersService(ruleStore, StandIn.Log, StandIn.Tokens);
        // A null result means the add was not refused.
        Assert.Null(await blocks.AddAsync(mail.Account, spammer));
        Assert.True(blocks.IsSharedAcrossDevices);
        Assert.Equal(0, await runner.RunAsync()); // the first pass only notes where the Inbox stands

        await MailWorld.ArriveAsync("Site Office <site@builder.example>", ruled, "Concrete poured.");
        await MailWorld.ArriveAsync($"Offers <{spammer}>", $"You won {token}", "Click here.");
        // Syncs the Inbox so both arrivals are known locally before the second run.
        await mail.Sync.SynchronizeFolderAsync(mail.Account.Id, "INBOX", false);

        // Two messages are handled: one is moved by the rule, and one is sent to Junk by the block
        // list.
        Assert.Equal(2, await runner.RunAsync());

        Assert.Null(await mail.FindAsync("INBOX", ruled));
        Assert.Null(await mail.FindAsync("INBOX", $"You won {token}"));
        Assert.NotNull(await mail.FindAsync("Archive", ruled));
        var junk = await mail.FindAsync("Junk", $"You won {token}");
        Assert.NotNull(junk);
        Assert.True(junk!.IsRead);
    }

    private static async Task<LiteDbDataStore> OutboxStoreAsync()
    {
        // Creates a new GUID-named folder under the test home for each call.
        var store = new LiteDbDataStore(StandIn.Log, null, Path.Combine(TestSetup.Home, "outbox-" + Guid.NewGuid().ToString("N"), "mail.db"));
        await store.InitializeAsync();
        return store;
    }

    private static EmailMessage OutgoingRow(string subject) =>
        new() { AccountId = "account-1", From = "tester@alvenix.test", To = "asha@example.net", Subject = subject, Body = "<p>Hi</p>" };
}
