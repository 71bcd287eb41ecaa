/*
 * Runs the desktop app's Records jobs end to end against the test server behind StandIn and an
 * IMAP server, then checks filing rules and failure cases. Each test builds a fresh RecordsRig,
 * which resets the server, signs in, refreshes a RecordsSession and wires a mail store, one IMAP
 * account, AI, recommendation and filing services together. Messages are delivered over IMAP and
 * synced before view models are driven through their commands. Work that finishes in the
 * background is awaited by polling with RecordsRig.UntilAsync. Server conditions such as groups,
 * reminders, holds and access level are set through StandIn's /_test endpoints beforehand, and
 * WithVaultOpenAtAsync briefly sets the static ServiceLocator.Provider, which it always resets.
 */
using System.Net.Http.Json;
using AlveNix.Core.Briefing;
using AlveNix.Core.DependencyInjection;
using AlveNix.Core.Factories;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Records;
using AlveNix.Core.Services;
using AlveNix.Core.ViewModels;
using AlveNix.Core.Voice;
using CommunityToolkit.Mvvm.Input;
using MailKit.Net.Imap;
using MimeKit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AlveNix.Tests;

/// <summary>
/// The Records jobs of the main window (Vault, File to Vault, folder rules, the session refresh, the
/// job work card, the morning briefing) through Core's records classes wired as the desktop app wires
/// them, against the stand-in server and the IMAP stand-in; then the filing rules and error paths.
/// </summary>
public class RecordsJobsTests
{
    /// <summary>
    /// These ids are compared with what recommendations, folder rules and Vault searches return, so
    /// they must name the workspaces, folders, document type and job the server holds after
    /// StandIn.ResetAsync.
    /// </summary>
    private static readonly Guid ExampleCorp = Guid.Parse("a0000000-0000-4000-8000-000000000001");
    private static readonly Guid ShopSupplies = Guid.Parse("a0000000-0000-4000-8000-000000000002");
    private static readonly Guid ExampleInvoices = Guid.Parse("f0000000-0000-4000-8000-000000000002");
    private static readonly Guid Office = Guid.Parse("a0000000-0000-4000-8000-000000000003");
    private static readonly Guid Correspondence = Guid.Parse("d0000000-0000-4000-8000-000000000001");
    private static readonly Guid AuditJob = Guid.Parse("b0000000-0000-4000-8000-000000000001");

    [Fact]
    public async Task FileToVault_FromTheReadingPane_IsFiledByTheWorker_AndFoundInTheVaultGrid()
    {
        // await using disposes the rig, so its filing worker, session and store shut down even
        // when an assertion fails.
        await using var rig = await RecordsRig.StartAsync();
        // The rig's Tag goes into the subject so that a Vault search with Query = rig.Tag matches
        // only this test's message.
        var email = await rig.DeliverAsync("Orders <orders@shop.example>", $"Shelving delivery {rig.Tag}");

        // As MailWorkspaceViewModel wires them: the pane's File command opens the filing rail.
        var (pane, panel) = FilingRail(rig, email);
        // FileCommand raises the pane's RequestFile, which FilingRail forwards to
        // panel.RequestFile; the nudge appears asynchronously, so the next line polls for it.
        pane.FileCommand.Execute(null);

        var nudge = await RecordsRig.UntilAsync(() => Task.FromResult(panel.Nudges.FirstOrDefault(n => n.Email.Id == email.Id)));
        // The worker has not been started yet, so this recommendation comes from the engine alone
        // and nothing has been filed.
        Assert.Equal(ShopSupplies, nudge.Recommendation.WorkspaceId);
        Assert.True(panel.IsPanelOpen);

        // The worker must run before UntilFiledAsync is awaited, otherwise the email never becomes
        // filed and the poll times out after 20 seconds.
        rig.Filing.Start();
        // The cast to the generic async command lets the test await the whole execution, which
        // Execute would not.
        await ((IAsyncRelayCommand<FilingService.Nudge>)panel.OpenNudgeCommand).ExecuteAsync(nudge);
        var filed = await rig.UntilFiledAsync(email.Id);
        Assert.Equal("Done", filed.FilingStatus);

        // A fresh grid with no location selected; its search goes to the server, so it finds the
        // record the worker uploaded.
        var grid = new VaultGridViewModel(rig.Session, rig.Api, rig.Identity, StandIn.Ui, new NoFiles(), rig.Dialogs, StandIn.Log)
        {
            Query = rig.Tag,
        };
        await ((IAsyncRelayCommand)grid.SearchCommand).ExecuteAsync(null);
        Assert.False(grid.HasError, grid.Error);
        var row = Assert.Single(grid.Items);
        // FiledRecordId is a string on the email while the row's Id is compared through ToString,
        // so both must use the same Guid format.
        Assert.Equal(filed.FiledRecordId, row.Id.ToString());
        Assert.Equal("Clients · Shop Supplies", row.Path);
        // The row's SourceId is the message's Message-ID, the key that LookupBySourceIdsAsync uses
        // later to link Vault records back to mail.
        Assert.Equal(email.MessageId, row.SourceId);
    }

    [Fact]
    public async Task FolderFilingRule_SavedInTheWindow_IsReadBackOnThisDeviceAndFromThePortal()
    {
        await using var rig = await RecordsRig.StartAsync();
        var folder = "Projects/Audit-" + rig.Tag;
        // The folder path carries the tag so the rule saved to the shared default rule file cannot
        // clash with rules from other runs.
        var window = new FolderFilingViewModel(rig.Filing, rig.Session, rig.Account.Id, folder, "Audit");
        // A rule files with nobody confirming: only places that take automatic filing are offered.
        Assert.DoesNotContain(window.Places, p => p.WorkspaceId == ShopSupplies);

        var closed = false;
        window.RequestClose += () => closed = true;
        // Places are looked up by Id, a folder id here, while the check above filters on
        // WorkspaceId.
        window.AddPlaceCommand.Execute(window.Places.First(p => p.Id == ExampleInvoices));
        // On success, saving raises RequestClose, which sets closed.
        await ((IAsyncRelayCommand)window.SaveCommand).ExecuteAsync(null);
        Assert.False(window.HasError, window.Error);
        Assert.True(closed);

        // A separate store over the default path reads the file, which shows that the rule was
        // written to disk and not only kept in the view model.
        var stored = new FolderFilingRuleStore(FolderFilingRuleStore.DefaultPath()).Get(rig.Account.Id, folder);
        Assert.NotNull(stored);
        Assert.Equal(ExampleInvoices, Assert.Single(stored!.Locations).FolderId);
        // The test never chose a sensitivity, so Internal is what the save stores when none is
        // picked.
        Assert.Equal(RecordSensitivity.Internal, stored.Sensitivity);
        Assert.Equal(RecordsRig.Address, stored.MailboxAddress);

        // A new view model for the same account and folder finds the stored rule on its own.
        var reopened = new FolderFilingViewModel(rig.Filing, rig.Session, rig.Account.Id, folder, "Audit");
        Assert.True(reopened.HasRule);
        Assert.Equal(ExampleInvoices, Assert.Single(reopened.Chosen).FolderId);

        // The portal copy arrives asynchronously, so the rule list is polled until a rule with
        // this folder path appears.
        var onPortal = await RecordsRig.UntilAsync(async () =>
            (await rig.Api.GetFolderRulesAsync()).Rules?.FirstOrDefault(r => r.FolderPath == folder));
        Assert.Equal(RecordsRig.Address, onPortal.MailboxAddress);
        // The portal location carries the workspace that owns the chosen ExampleInvoices folder.
        Assert.Equal(ExampleCorp, Assert.Single(onPortal.Locations).WorkspaceId);
    }

    [Fact]
    public async Task RecordsSessionRefresh_LoadsFlagsAndMasterData_ThenRevalidatesWithNotModified()
    {
        await using var rig = await RecordsRig.StartAsync();
        // This is a second session over the rig's client and identity, so its Changed count starts
        // from this test's own refreshes.
        var session = new RecordsSession(rig.Api, rig.Identity, StandIn.Log);
        var changes = 0;
        session.Changed += () => changes++;

        await session.RefreshAsync();
        Assert.False(session.FlagsAreStale);
        Assert.True(session.IsEnabled && session.CanFile && session.IsJobWorkEnabled);
        // The rig starts at the server's initial access level, under which AI stays off; the
        // briefing test raises the level to Full to turn it on.
        Assert.False(session.IsAiEnabled);
        var data = session.MasterData;
        Assert.Contains(data.Workspaces, w => w.Id == ExampleCorp);
        Assert.False(string.IsNullOrEmpty(data.Etag));
        var fetched = data.FetchedAtUtc;
        var changesAfterFirst = changes;

        // The second pass sends the ETag; the 304 keeps the same copy and only moves its fetch time.
        await session.RefreshAsync();
        Assert.Same(data, session.MasterData);
        Assert.True(session.MasterData.FetchedAtUtc > fetched);
        // A 304 response raises no Changed event; only a new copy of the master data would.
        Assert.Equal(changesAfterFirst, changes);

        // What was fetched is cached on disk for the next start, marked unconfirmed until refreshed.
        using var nextStart = new RecordsSession(rig.Api, rig.Identity, StandIn.Log);
        // Start loads the cached copy from disk without a network call, so the flags count as
        // stale until RefreshAsync runs.
        nextStart.Start();
        Assert.Equal(data.Etag, nextStart.MasterData?.Etag);
        Assert.True(nextStart.FlagsAreStale);
        // The cached flags still allow filing while they are unconfirmed.
        Assert.True(nextStart.CanFile);

        // Signing out leaves nothing of that user's Records state behind.
        rig.Identity.Clear();
        Assert.Null(session.MasterData);
        Assert.False(session.IsVisible || session.CanFile);
    }

    [Fact]
    public async Task JobWorkCard_ShowsTheServersSummary()
    {
        await using var rig = await RecordsRig.StartAsync();
        // The due date is two UTC days ahead, which is what the reminder line renders as "in 2 d".
        var due = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(2);
        // Adds a reminder of kind Invoice on AuditJob for this tenant, which the card lists after
        // its refresh.
        await StandIn.PostAsync($"/_test/records/{rig.Identity.TenantId}/reminders", new { jobId = AuditJob, kind = "Invoice", due = due.ToString("yyyy-MM-dd") });
        // Files one message so the summary the card shows has a record in it.
        await StandIn.FileMessageAsync(rig.Api, rig.Session, "Site photos for the audit");

        var card = new JobWorkCardViewModel(rig.Api, rig.Session, StandIn.Ui, StandIn.Ui, StandIn.Log);
        // The card stays hidden until its first refresh has loaded a summary.
        Assert.False(card.IsVisible);
        await ((IAsyncRelayCommand)card.RefreshCommand).ExecuteAsync(null);

        Assert.True(card.IsVisible);
        Assert.Equal("Example Corp", card.WorkspacesLabel);
        Assert.Equal(1, card.NeedsJob);
        Assert.Equal("1 needs a job", card.HeadlineText);
        Assert.Equal("J-1001 · Invoice — in 2 d", Assert.Single(card.Reminders).Line);
    }

    [Fact]
    public async Task MorningBriefing_StopsAtTheAiCheckUnpaid_AndOncePaidBuildsFromTodaysMail()
    {
        await using var rig = await RecordsRig.StartAsync();
        // At the initial access level the session offers the briefing only as an upsell.
        Assert.True(rig.Session.IsBriefingUpsell);
        // The refusal comes back as an Error on the result and is not thrown.
        var refused = await rig.Ai.GenerateBriefingNarrativeAsync("Brief me", rig.Account.Id);
        Assert.Equal("AI features need a TelnoTor plan with full access.", refused.Error);

        // The test's own paid-level call: from here the briefing and its narrative are allowed.
        await StandIn.PostAsync("/_test/access-level", new { level = "Full" });
        // The recheck updates the identity's access level, but the session's flags change only on
        // its own refresh, so the loop below refreshes until the briefing is enabled.
        await rig.Recheck.RecheckNowAsync();
        // UntilAsync needs a reference-type result, so an empty string means done and null means
        // poll again.
        await RecordsRig.UntilAsync(async () => { await rig.Session.RefreshAsync(); return rig.Session.IsBriefingEnabled ? "" : null; });
        var subject = $"Boiler inspection {rig.Tag}";
        // urgent sets X-Priority to Highest, which is what the attention item's reason reports as
        // high priority.
        var urgent = await rig.DeliverAsync("Facilities <facilities@alvenix.test>", subject, urgent: true);

        var speech = new RecordingSpeech();
        var briefing = new BriefingViewModel(rig.Store, rig.Accounts, rig.Session, rig.Identity, rig.Ai, speech, StandIn.Ui,
            StandIn.Log, store: new BriefingStore(Path.Combine(rig.Folder, "briefing.json")));
        await briefing.GenerateAsync(manual: false);

        Assert.True(briefing.IsVisible);
        Assert.Contains("new email", briefing.HeadlineText);
        var item = Assert.Single(briefing.AttentionItems, a => a.EmailId == urgent.Id);
        Assert.Equal("high priority, sent to you", item.Reason);
        Assert.StartsWith("Good ", briefing.Narrative);
        Assert.Contains($"about \"{subject}\"", briefing.Narrative);

        await ((IAsyncRelayCommand)briefing.ReadAloudCommand).ExecuteAsync(null);
        // RecordingSpeech keeps the last text, so the whole narrative must have been passed in one
        // call.
        Assert.Equal(briefing.Narrative, speech.Spoken);
        string? opened = null;
        // The handler is attached before OpenItemCommand runs, because the event is raised during
        // that call.
        briefing.RequestOpenEmail += (id, _) => opened = id;
        briefing.OpenItemCommand.Execute(item);
        Assert.Equal(urgent.Id, opened);
        briefing.DismissCommand.Execute(null);
        Assert.False(briefing.IsVisible);
    }

    // ---- rules and error paths -------------------------------------------------------------

    [Fact]
    public async Task RecommendationEngine_AddressThenDomain_FollowsTheThread_AndOtherwiseHasNoDestination()
    {
        await using var rig = await RecordsRig.StartAsync();
        // The helper builds a message that is never stored, addressed to the rig's mailbox, with a
        // random Message-ID so it cannot match a filed thread unless inReplyTo names one.
        Task<FilingRecommendation?> Recommend(string from, string subject, string? inReplyTo = null) =>
            rig.Engine.RecommendLocalAsync(new EmailMessage
            {
                From = from, To = RecordsRig.Address, Subject = subject, InReplyTo = inReplyTo,
                MessageId = $"<{Guid.NewGuid():N}@elsewhere.test>", ReceivedDate = DateTime.UtcNow,
            }, CancellationToken.None);

        var byAddress = await Recommend("Billing <billing@shop.example>", "Statement for March");
        // Comparing tuples checks the rule id and the workspace in one assertion.
        Assert.Equal(("address", ShopSupplies), (byAddress!.RuleId, byAddress.WorkspaceId));
        Assert.StartsWith("Sender billing@shop.example is a known Shop Supplies contact", byAddress.Reason);

        // No address rule matches this sender, so the domain rule decides.
        var byDomain = await Recommend("Jo Lane <jo@example.com>", "Meeting notes");
        Assert.Equal(("domain", ExampleCorp), (byDomain!.RuleId, byDomain.WorkspaceId));

        // A reply from a stranger follows the thread to where its first message was filed.
        var (workspace, _) = await StandIn.FileMessageAsync(rig.Api, rig.Session, "Crane hire " + rig.Tag);
        var (rows, _, _) = await rig.Api.SearchAsync(new VaultSearchFilters { Query = rig.Tag }, 1, 5);
        var reply = await Recommend("Lee <lee@cranes.test>", "Re: Crane hire", inReplyTo: Assert.Single(rows).SourceId);
        Assert.Equal((RecommendationSource.Memory, RecommendationConfidence.High, workspace),
            (reply!.Source, reply.Confidence, reply.WorkspaceId!.Value));
        Assert.StartsWith("Earlier message in this thread was filed to", reply.Reason);

        var unknown = await Recommend("Kim <kim@nowhere.test>", "Hello there");
        // When no rule matches, the result still exists with RuleId "none" and Low confidence, but
        // names no destination.
        Assert.Equal(("none", RecommendationConfidence.Low), (unknown!.RuleId, unknown.Confidence));
        Assert.False(unknown.HasDestination);

        // An automated sender is marked NotARecord instead of being given a place.
        var automated = await Recommend("alerts@bank.test", "Your statement is ready");
        Assert.True(automated!.NotARecord);
        Assert.False(automated.HasDestination);

        // A personal mailbox writing in is not outbound mail: our own domain in To files nothing.
        var personal = await Recommend("Sam <sam@gmail.com>", "Lunch on Friday");
        Assert.True(personal!.NotARecord);
        Assert.False(personal.HasDestination);
    }

    [Fact]
    public async Task Filing_Denied403_FailsWithTheReason_CancelledItemIsNeverFiled_AndRetryFilesOnceAllowed()
    {
        await using var rig = await RecordsRig.StartAsync();
        var kept = await rig.DeliverAsync("Billing <billing@shop.example>", $"Scaffold quote {rig.Tag}");
        var dropped = await rig.DeliverAsync("Billing <billing@shop.example>", $"Old flyer {rig.Tag}");

        // The worker is not running yet, so the item is still queued when it is cancelled.
        var cancelled = await rig.Filing.EnqueueAsync(dropped, new FilingChoice { WorkspaceId = ShopSupplies }, null);
        await rig.Filing.CancelAsync(cancelled.Id);
        Assert.DoesNotContain(await rig.Filing.GetQueueAsync(), i => i.Id == cancelled.Id);
        // Cancelling removes the item and leaves the email's FilingStatus null, as if it had never
        // been queued.
        Assert.Null((await rig.Store.GetEmailByIdAsync(dropped.Id))!.FilingStatus);

        // The session still shows the Filing group; the Portal no longer has the user in it.
        var groups = $"/_test/records/{rig.Identity.TenantId}/groups";
        // The PUT replaces the user's groups on the server; the session keeps its cached flags, so
        // enqueueing is still allowed and the server answers the upload with 403.
        await RecordsRig.PutAsync(groups, new[] { "Delete", "FolderSync" });
        rig.Filing.Start();
        var item = await rig.Filing.EnqueueAsync(kept, new FilingChoice { WorkspaceId = ShopSupplies }, null);
        var failed = await RecordsRig.UntilAsync(async () =>
            (await rig.Filing.GetQueueAsync()).FirstOrDefault(i => i.Id == item.Id && i.Status == "Failed"));
        // The error shown to the user is the reason the server gave with its 403.
        Assert.Equal("Ask your admin to add you to the Filing group.", failed.LastError);
        // A single attempt shows the 403 does not lead to automatic retries.
        Assert.Equal(1, failed.Attempts);
        var email = await rig.Store.GetEmailByIdAsync(kept.Id);
        // The failure is also written to the stored email, which is what the filing chip reads.
        Assert.Equal(("Failed", failed.LastError), (email!.FilingStatus, email.FilingError));

        // The Filing group is restored before the retry so the same item can succeed.
        await RecordsRig.PutAsync(groups, new[] { "Filing", "Delete", "FolderSync" });
        await rig.Filing.RetryAsync(item.Id);
        var filed = await rig.UntilFiledAsync(kept.Id);
        Assert.Null(filed.FilingError);

        // Both Message-IDs are looked up; the cancelled one must be missing as a key, not just
        // present with an empty list.
        var inVault = await rig.Api.LookupBySourceIdsAsync(new[] { kept.MessageId!, dropped.MessageId! });
        Assert.Equal(filed.FiledRecordId, Assert.Single(inVault[kept.MessageId!]).RecordId);
        Assert.False(inVault.ContainsKey(dropped.MessageId!));
    }

    [Fact]
    public async Task FilingChip_OfAFailedFiling_CancelClearsIt_AndRetryFilesOnceAllowed()
    {
        await using var rig = await RecordsRig.StartAsync();
        var email = await rig.DeliverAsync("Billing <billing@shop.example>", $"Ladder invoice {rig.Tag}");
        var (pane, panel) = FilingRail(rig, email);
        var groups = $"/_test/records/{rig.Identity.TenantId}/groups";
        await RecordsRig.PutAsync(groups, new[] { "Delete", "FolderSync" });
        rig.Filing.Start();

        // The local function repeats the File to Vault flow until the panel reports the filing as
        // stuck, which the 403 setup above causes every time.
        async Task FileUntilStuckAsync()
        {
            pane.FileCommand.Execute(null);
            var nudge = await RecordsRig.UntilAsync(() => Task.FromResult(panel.Nudges.FirstOrDefault(n => n.Email.Id == email.Id)));
            await ((IAsyncRelayCommand<FilingService.Nudge>)panel.OpenNudgeCommand).ExecuteAsync(nudge);
            await RecordsRig.UntilAsync(() => Task.FromResult(panel.IsFilingStuck ? "" : null));
        }

        await FileUntilStuckAsync();
        // The chip's verb and label together form the text the user sees.
        Assert.Equal("Couldn't file to Clients · Shop Supplies", $"{panel.Email!.FilingChipVerb} {panel.Email.FilingChipLabel}");
        Assert.Equal("Ask your admin to add you to the Filing group.", panel.Email.FilingError);
        await ((IAsyncRelayCommand)panel.CancelFilingCommand).ExecuteAsync(null);
        // The probe is reversed: an empty string once the panel is no longer stuck.
        await RecordsRig.UntilAsync(() => Task.FromResult(panel.IsFilingStuck ? null : ""));
        Assert.False(email.HasInFlightChip);
        // After the cancel nothing is left queued, failed or pending.
        Assert.Empty(await rig.Filing.GetQueueAsync());

        // The Filing group is still missing, so the second attempt gets stuck again before the
        // group is restored.
        await FileUntilStuckAsync();
        await RecordsRig.PutAsync(groups, new[] { "Filing", "Delete", "FolderSync" });
        await ((IAsyncRelayCommand)panel.RetryFilingCommand).ExecuteAsync(null);
        await rig.UntilFiledAsync(email.Id);
        await RecordsRig.UntilAsync(() => Task.FromResult(email.IsFiled ? "" : null));
        Assert.Equal("Filed to Clients · Shop Supplies", $"{email.FilingChipVerb} {email.FilingChipLabel}");
    }

    [Fact]
    public async Task NewWorkspace_CreatedWhileFiling_TakesTheMessage_AndItsRecordIsInTheVaultGrid()
    {
        await using var rig = await RecordsRig.StartAsync();
        var email = await rig.DeliverAsync("Kim <kim@newco.test>", $"First order {rig.Tag}");
        var (pane, panel) = FilingRail(rig, email);
        pane.FileCommand.Execute(null);
        // No rule matches this sender and no Vault page is open, so the panel reports through the
        // dialog service, where RecordingDialogs keeps the message.
        await RecordsRig.UntilAsync(() => Task.FromResult(rig.Dialogs.Shown.FirstOrDefault(m => m.StartsWith("There is no suggestion"))));

        // The worker starts first because creating the workspace also queues the message for
        // filing.
        rig.Filing.Start();
        panel.NewWorkspaceCollection = panel.Collections.Single(c => c.Name == "Clients");
        panel.NewWorkspaceName = "NewCo " + rig.Tag;
        await ((IAsyncRelayCommand)panel.CreateWorkspaceCommand).ExecuteAsync(null);
        var filed = await rig.UntilFiledAsync(email.Id);
        // The new workspace is present in the session's master data, so creation updated the
        // shared session.
        Assert.Contains(rig.Session.MasterData!.Workspaces, w => w.Name == "NewCo " + rig.Tag);

        var grid = new VaultGridViewModel(rig.Session, rig.Api, rig.Identity, StandIn.Ui, new NoFiles(), rig.Dialogs, StandIn.Log)
        {
            Query = rig.Tag,
        };
        await ((IAsyncRelayCommand)grid.SearchCommand).ExecuteAsync(null);
        var row = Assert.Single(grid.Items);
        Assert.Equal((filed.FiledRecordId, $"Clients · NewCo {rig.Tag}"), (row.Id.ToString(), row.Path));
    }

    [Fact]
    public async Task FileToVault_WithNoSuggestion_ProposesTheLocationOpenOnTheVaultPage()
    {
        await using var rig = await RecordsRig.StartAsync();
        var email = await rig.DeliverAsync("Bob <bob@lunch.example>", $"Lunch on Friday {rig.Tag}");
        var (pane, panel) = FilingRail(rig, email);
        // The panel finds the Vault page through ServiceLocator, and WithVaultOpenAtAsync places
        // one there, open at the Office workspace.
        await WithVaultOpenAtAsync(rig, "Office", async () =>
        {
            pane.FileCommand.Execute(null);
            var nudge = await RecordsRig.UntilAsync(() => Task.FromResult(panel.Nudges.FirstOrDefault(n => n.Email.Id == email.Id)));
            Assert.Equal((Office, "The Vault location you have open."), (nudge.Recommendation.WorkspaceId, nudge.Recommendation.Reason));
        });
    }

    [Fact]
    public async Task MoveTo_ProposesTheLocationOpenOnTheVaultPage_AndFileMovesTheRecordThere()
    {
        await using var rig = await RecordsRig.StartAsync();
        var email = await rig.DeliverAsync("Jo Lane <jo@example.com>", $"Site survey {rig.Tag}");
        rig.Filing.Start();
        // The first filing sets a document type and a sensitivity so the final check can show that
        // moves keep them.
        await rig.Filing.EnqueueAsync(email, new FilingChoice { WorkspaceId = ExampleCorp, DocumentTypeId = Correspondence, Sensitivity = RecordSensitivity.Confidential }, null);
        var filed = await rig.UntilFiledAsync(email.Id);

        // The message window opened for the Vault page's row, as MainViewModel opens it.
        MessageViewerViewModel Open(EmailMessage shown, VaultRecordDto record, bool fromVault) => new(shown, record, fromVault, rig.Account,
            rig.Ai, rig.Store, StandIn.Ui, rig.Dialogs, new MlEngineApiService(rig.Accounts, rig.Identity, StandIn.Log), rig.Accounts, null!,
            rig.Session, rig.Engine, rig.Filing, new ConversationGrouper(rig.Store), rig.Identity, StandIn.Ui, new NoFiles(), rig.Api, StandIn.Log);
        // This is the Vault row the message window is opened from, as the Vault page would open
        // it.
        var row = Assert.Single((await rig.Api.SearchAsync(new VaultSearchFilters { Query = rig.Tag }, 1, 50)).Items);

        // Its Move to…, with the Vault page open at another place; then again from the same window.
        async Task MoveTwiceAsync(MessageViewerViewModel viewer)
        {
            var panel = viewer.FilingPanelVM;
            // Each pass moves to a different place, so the second move must replace what the first
            // one made.
            foreach (var (place, name) in new[] { (Office, "Office"), (ShopSupplies, "Shop Supplies") })
            {
                await WithVaultOpenAtAsync(rig, name, async () =>
                {
                    // StartMoveCommand switches the window into moving before the pane's File
                    // command asks for a place.
                    viewer.StartMoveCommand.Execute(null);
                    viewer.ReadingPaneVM.FileCommand.Execute(null);
                    var nudge = await RecordsRig.UntilAsync(() => Task.FromResult(panel.Nudges.FirstOrDefault(n => n.Email == panel.Email)));
                    Assert.Equal(place, nudge.Recommendation.WorkspaceId);
                    await ((IAsyncRelayCommand<FilingService.Nudge>)panel.OpenNudgeCommand).ExecuteAsync(nudge);
                });
                var moved = await RecordsRig.UntilAsync(async () =>
                    (await rig.Api.LookupBySourceIdsAsync(new[] { email.MessageId! }))[email.MessageId!] is [{ WorkspaceId: var ws } only] && ws == place ? only : null);
                // A move leaves a record with a new id, not the one on the row the window was
                // opened from.
                Assert.NotEqual(row.Id.ToString(), moved.RecordId);
                // The window says where it was filed.
                await RecordsRig.UntilAsync(() => Task.FromResult(panel.Email is { FilingStatus: "Done", FiledLabel: var at } && at.EndsWith(name) ? at : null));
            }
        }
        // fromVault is false here, so the window works on the message still on this device.
        await MoveTwiceAsync(Open(filed, row, false));

        // Once the message is gone from this device, the window opens the record's own message from the Vault.
        await rig.Store.DeleteEmailsByIdAsync(new[] { email.Id });
        row = Assert.Single((await rig.Api.SearchAsync(new VaultSearchFilters { Query = rig.Tag }, 1, 50)).Items);
        // VaultMessageLoader builds the message from the record, and the window is opened with
        // fromVault set to true.
        await MoveTwiceAsync(Open((await VaultMessageLoader.LoadAsync(rig.Api, row)).message!, row, true));

        // One live record, in the last place, with the first record's type and sensitivity.
        var last = Assert.Single((await rig.Api.SearchAsync(new VaultSearchFilters { Query = rig.Tag }, 1, 50)).Items);
        // After four moves the search finds a single record, in the last place, with the first
        // filing's type and sensitivity.
        Assert.Equal((ShopSupplies, Correspondence, RecordSensitivity.Confidential), (last.WorkspaceId, last.DocumentTypeId, last.Sensitivity));
    }

    /// <summary>Runs <paramref name="act"/> with the app's container holding the Vault page, open at <paramref name="place"/>.</summary>
    private static async Task WithVaultOpenAtAsync(RecordsRig rig, string place, Func<Task> act)
    {
        var grid = new VaultGridViewModel(rig.Session, rig.Api, rig.Identity, StandIn.Ui, new NoFiles(), rig.Dialogs, StandIn.Log);
        // The location tree must be built before LocationRows holds any row to select.
        grid.EnsureLocationTree();
        grid.SelectLocationCommand.Execute(grid.LocationRows.Single(n => n.Name == place));
        // ServiceLocator.Provider is static, so it is shared by everything running while act does.
        ServiceLocator.Provider = new ServiceCollection().AddSingleton(grid).BuildServiceProvider();
        try
        {
            await act();
        }
        finally
        {
            // Clearing the provider in finally keeps the grid out of later tests, even when act
            // throws.
            ServiceLocator.Provider = null;
        }
    }

    /// <summary>The reading pane and the filing rail beside it, wired as MailWorkspaceViewModel wires them.</summary>
    private static (ReadingPaneViewModel, FilingPanelViewModel) FilingRail(RecordsRig rig, EmailMessage shown)
    {
        // The pane and panel use the rig's services, so work done through them shows up in the
        // rig's store and on the server.
        var pane = new ReadingPaneViewModel(rig.Ai, rig.Store, StandIn.Ui, rig.Dialogs,
            new MlEngineApiService(rig.Accounts, rig.Identity, StandIn.Log), rig.Accounts, logger: StandIn.Log);
        var panel = new FilingPanelViewModel(rig.Session, rig.Engine, rig.Filing, pane, StandIn.Ui, rig.Dialogs, StandIn.Log,
            new ConversationGrouper(rig.Store), rig.Identity, StandIn.Ui, new NoFiles(),
            new VaultBrowserViewModel(rig.Session, rig.Api, StandIn.Log), rig.Store);
        // This forwarding is the only link between the pane's File command and the panel.
        pane.RequestFile += e => panel.RequestFile(e);
        // The email is shown after the subscription, so the pane's RequestFile already reaches the
        // panel.
        pane.DisplayedEmail = shown;
        return (pane, panel);
    }

    [Fact]
    public async Task Filing_DuplicateTakesOverTheRecord_AndAHeldRecordIsNotUnfiled()
    {
        await using var rig = await RecordsRig.StartAsync();
        var message = await rig.DeliverAsync("Jo Lane <jo@example.com>", $"Site survey {rig.Tag}");
        rig.Filing.Start();
        await rig.Filing.EnqueueAsync(message, new FilingChoice { WorkspaceId = ExampleCorp }, null);
        var filed = await rig.UntilFiledAsync(message.Id);
        var recordId = filed.FiledRecordId!;

        // Filed again to the same place: the Vault's record is taken over, nothing is uploaded twice.
        var again = await rig.Filing.EnqueueAsync(filed, new FilingChoice { WorkspaceId = ExampleCorp }, null);
        var done = await RecordsRig.UntilAsync(async () =>
            (await rig.Store.GetFilingQueueAsync(includeTerminal: true)).FirstOrDefault(i => i.Id == again.Id && i.Status == "Done"));
        // The second filing reports the record of the first one instead of a new one.
        Assert.Equal(recordId, done.RecordId);
        Assert.Single((await rig.Api.LookupBySourceIdsAsync(new[] { message.MessageId! }))[message.MessageId!]);
        // The stored email still has only one placement after the second filing.
        Assert.Single((await rig.Store.GetEmailByIdAsync(message.Id))!.GetPlacements());

        // The record is put under legal hold on the server before unfiling is tried.
        await StandIn.PostAsync($"/_test/records/{rig.Identity.TenantId}/{recordId}/hold", new { held = true });
        // UnfileAsync reports failure as a false flag and an error message, and does not throw.
        var (ok, error) = await rig.Filing.UnfileAsync(filed, recordId, "Filed by mistake");
        Assert.False(ok);
        Assert.Equal("This record is under legal hold and can't be unfiled.", error);
        Assert.True((await rig.Store.GetEmailByIdAsync(message.Id))!.IsFiled);
        // The record is still present in the Vault after the refused unfile.
        Assert.NotNull(await rig.Api.GetRecordAsync(recordId));
    }
}

/// <summary>
/// A signed-in user's Records session from the stand-in, the test mailbox of the IMAP stand-in in a
/// fresh mail store, and Core's AI, recommendation and filing services over them, as DesktopServices
/// builds them.
/// </summary>
internal sealed class RecordsRig : IAsyncDisposable
{
    /// <summary>
    /// Used as the IMAP login, as the To of every delivered message, and as the mailbox that folder
    /// rules are expected to carry.
    /// </summary>
    public const string Address = "tester@alvenix.test";
    /// <summary>
    /// The IMAP_PORT environment variable overrides the default port of 1143.
    /// </summary>
    private static readonly int ImapPort = int.Parse(Environment.GetEnvironmentVariable("IMAP_PORT") ?? "1143");
    /// <summary>
    /// A single static client that every rig shares for PutAsync, aimed at StandIn's base URL.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = new Uri(StandIn.BaseUrl) };

    /// <summary>
    /// The first 8 hex characters of a new Guid, different for each rig.
    /// </summary>
    public string Tag { get; } = Guid.NewGuid().ToString("N")[..8];
    public string Folder { get; private init; } = string.Empty;
    public IdentitySession Identity { get; private init; } = null!;
    public AccessRecheckService Recheck { get; private init; } = null!;
    public RecordsApiClient Api { get; private init; } = null!;
    public RecordsSession Session { get; private init; } = null!;
    public LiteDbDataStore Store { get; private init; } = null!;
    public AccountManagerService Accounts { get; private init; } = null!;
    public EmailAccount Account { get; private init; } = null!;
    public AiAssistantService Ai { get; private init; } = null!;
    public RecommendationEngine Engine { get; private init; } = null!;
    public FilingService Filing { get; private init; } = null!;
    public RecordingDialogs Dialogs { get; } = new();

    /// <summary>
    /// Order matters: the server is reset first, access is rechecked before the session refreshes
    /// so its flags match the access level, and the store is initialised before the account manager
    /// uses it.
    /// </summary>
    public static async Task<RecordsRig> StartAsync()
    {
        await StandIn.ResetAsync();
        var (identity, recheck, _) = StandIn.Access();
        await recheck.RecheckNowAsync();
        var api = new RecordsApiClient(identity, StandIn.Log, StandIn.Tokens);
        var session = new RecordsSession(api, identity, StandIn.Log);
        await session.RefreshAsync();

        // Each rig gets its own folder under TestSetup.Home, so mail stores and briefing files are
        // not shared between tests.
        var folder = Path.Combine(TestSetup.Home, "records-" + Guid.NewGuid().ToString("N"));
        var store = new LiteDbDataStore(StandIn.Log, null, Path.Combine(folder, "mail.db"));
        await store.InitializeAsync();
        var accounts = new AccountManagerService(new ImapClientFactory(), StandIn.Log, store, null, folder);
        var account = new EmailAccount
        {
            EmailAddress = Address, Password = "tester-pass", ImapServer = "127.0.0.1", ImapPort = ImapPort,
            AllowUnencryptedImap = true, UseAiGateway = true, RnAiGatewayUrl = StandIn.BaseUrl,
        };
        accounts.AddAccount(account);
        var ai = new AiAssistantService(accounts, identity, StandIn.Log, StandIn.Tokens);
        var engine = new RecommendationEngine(session, api, ai, StandIn.Log);
        // The properties are init-only, so they can only be set here and are fixed after that.
        return new RecordsRig
        {
            Folder = folder, Identity = identity, Recheck = recheck, Api = api, Session = session, Store = store,
            Accounts = accounts, Account = account, Ai = ai, Engine = engine,
            Filing = new FilingService(store, api, session, accounts, StandIn.Log, engine),
        };
    }

    /// <summary>Delivers a message into the test mailbox, syncs the inbox and returns the stored row.</summary>
    public async Task<EmailMessage> DeliverAsync(string from, string subject, bool urgent = false)
    {
        // Each message gets a newly generated Message-ID, which filing and Vault lookups use as
        // the source id.
        var message = new MimeMessage { Subject = subject, Date = DateTimeOffset.Now, MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId("alvenix.test") };
        message.From.Add(MailboxAddress.Parse(from));
        message.To.Add(MailboxAddress.Parse(Address));
        if (urgent) message.XPriority = XMessagePriority.Highest;
        message.Body = new TextPart("plain") { Text = subject + ": the details are below." };
        // The message is appended straight to the server's INBOX; the app's store sees it only
        // after the sync below.
        using (var imap = new ImapClient())
        {
            await imap.ConnectAsync("127.0.0.1", ImapPort, MailKit.Security.SecureSocketOptions.None);
            await imap.AuthenticateAsync(Address, "tester-pass");
            await imap.Inbox.AppendAsync(new MailKit.AppendRequest(message));
            await imap.DisconnectAsync(true);
        }
        // Syncing INBOX copies the new message into the rig's store.
        await new EmailSyncService(Accounts, Store, StandIn.Log).SynchronizeFolderAsync(Account.Id, "INBOX", false);
        // Only the first 200 summaries are searched, and Single throws if the subject is missing
        // or repeated, which the tag in each subject prevents.
        var row = (await Store.GetEmailSummariesAsync("INBOX", Account.Id, 1, 200)).Single(s => s.Subject == subject);
        return (await Store.GetEmailByIdAsync(row.Id))!;
    }

    /// <summary>
    /// Polls the store until the email reads as filed and returns that row.
    /// </summary>
    public Task<EmailMessage> UntilFiledAsync(string emailId)
        => UntilAsync(async () => await Store.GetEmailByIdAsync(emailId) is { IsFiled: true } e ? e : null);

    /// <summary>Polls until the probe gives a value; fails after 20 seconds.</summary>
    public static async Task<T> UntilAsync<T>(Func<Task<T?>> probe) where T : class
    {
        // Checks first and then waits 200 ms, so about 100 probes fit in the 20 seconds; an
        // exception from the probe ends the wait at once.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < deadline; await Task.Delay(200))
            if (await probe() is { } value) return value;
        throw new TimeoutException("Nothing came within 20 seconds.");
    }

    /// <summary>
    /// Throws on any non-success status, so a failed server setup stops the test where it happened.
    /// </summary>
    public static async Task PutAsync(string path, object body)
        => (await Http.PutAsJsonAsync(path, body)).EnsureSuccessStatusCode();

    public async ValueTask DisposeAsync()
    {
        // The filing service is disposed first, while the session and store it uses are still
        // open.
        await Filing.DisposeAsync();
        Session.Dispose();
        Store.Dispose();
    }
}

/// <summary>Answers yes to every question and keeps what was shown.</summary>
internal sealed class RecordingDialogs : IDialogService
{
    /// <summary>
    /// Messages and errors are kept in the order shown, in one list, without their titles.
    /// </summary>
    public List<string> Shown { get; } = new();
    public void ShowMessage(string title, string message) => Shown.Add(message);
    public void ShowError(string title, string error) => Shown.Add(error);
    /// <summary>
    /// Every confirmation is answered yes, so flows that ask before acting go on without a user.
    /// </summary>
    public bool AskQuestion(string title, string question) => true;
    public Task<bool> AskQuestionAsync(string title, string message) => Task.FromResult(true);
    /// <summary>
    /// Input prompts and date pickers return null, as when the user cancels.
    /// </summary>
    public Task<string?> GetInputAsync(string title, string prompt, string defaultValue = "") => Task.FromResult<string?>(null);
    public Task<DateTime?> PickDateTimeAsync(string title, DateTime defaultTime) => Task.FromResult<DateTime?>(null);
    public void ShowSignatureEditor() { }
    public string? ShowSaveFileDialog(string defaultFileName) => null;
    public Task<List<string>?> PickAttachmentFilesAsync() => Task.FromResult<List<string>?>(null);
}

/// <summary>Every file picker cancelled.</summary>
internal sealed class NoFiles : IFileService
{
    public string? PickFile() => null;
    public Task<string?> PickFileAsync() => Task.FromResult<string?>(null);
    public Task<string?> SaveBytesAsync(string suggestedFileName, byte[] bytes, string? mimeType = null) => Task.FromResult<string?>(null);
    public Task<string?> SaveFileAsync(string suggestedFileName, string sourcePath, string? mimeType = null) => Task.FromResult<string?>(null);
}

/// <summary>Keeps the last text it was asked to speak.</summary>
internal sealed class RecordingSpeech : ITextToSpeechService
{
    public string? Spoken { get; private set; }
    /// <summary>
    /// Each call overwrites Spoken, so only the last text is kept.
    /// </summary>
    public Task SpeakAsync(string text, CancellationToken ct = default) { Spoken = text; return Task.CompletedTask; }
    public void Stop() { }
}
