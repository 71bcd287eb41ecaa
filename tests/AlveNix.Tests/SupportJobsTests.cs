/*
 * Drives the support features end to end through their view models and services against the server
 * StandIn serves. It covers a problem report with a screenshot and a log bundle, files and replies
 * on an answered report, a crash summary sent by the next start, the update banner, the plan card,
 * and the outbox's age limit. Each test first calls StandIn.ResetAsync, so tickets, crashes and
 * releases from earlier tests don't leak in. Most tests build their SupportService through the
 * local Support helper, which empties the on-disk outbox first. Results are read back from the
 * server through SupportClient or the /_test endpoints rather than taken from the view model
 * alone.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using AlveNix.Core.Factories;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Services;
using AlveNix.Core.Support;
using AlveNix.Core.Updates;
using AlveNix.Core.ViewModels;
using CommunityToolkit.Mvvm.Input;
using Xunit;

namespace AlveNix.Tests;

/// <summary>
/// Help &amp; feedback, crash reports, the update banner and the plan card, through the view models
/// the desktop app opens (SupportWindows, MainViewModel's update bar, Settings' Plan tab) against
/// the stand-in server. ServerClientsTests covers the plain submit, the offline queue and the feed.
/// </summary>
public class SupportJobsTests
{
    /// <summary>
    /// One client shared by every test for the /_test inspection endpoints. Relative paths such as
    /// "/_test/support/crashes" resolve against StandIn.BaseUrl.
    /// </summary>
    private static readonly HttpClient Desk = new() { BaseAddress = new Uri(StandIn.BaseUrl) };

    // ---- 42: report a problem ---------------------------------------------------------------------

    [Fact]
    public async Task Report_WithScreenshotAndLogs_GetsANumber_AndSavedLogsAreRedacted()
    {
        await StandIn.ResetAsync();
        var support = Support();
        // On a fresh temporary home the log folder may not exist yet. The bundle is built from the
        // files in it, so the sample log must be written before the send.
        Directory.CreateDirectory(support.Environment.LogFolder);
        // Three sample lines: one with a password value, one with message text under a [Body] tag,
        // and a plain sync line that must come through redaction unchanged.
        await File.WriteAllLinesAsync(Path.Combine(support.Environment.LogFolder, "tests15-support.log"), new[]
        {
            "2025-01-01 10:00:00.000 +00:00 [INF] [Imap] login user=tester@alvenix.test password=hunter2 ok",
            "2025-01-01 10:00:01.000 +00:00 [DBG] [Body] Dear Asha, the roof quote is attached",
            "2025-01-01 10:00:02.000 +00:00 [INF] [Sync] inbox finished",
        });

        // As SupportWindows.OpenReport builds it: a problem, so logs go along by default.
        var report = new ReportProblemViewModel(support);
        // AttachLogs already starts true for a report, so the send below carries a logs attachment
        // without the test turning it on.
        Assert.True(report.AttachLogs);
        report.Title = "Filing panel stays empty";
        report.Description = "Open a mail, the panel shows nothing.";
        // SetScreenshot returns null when it accepts the bytes. The array holds 12 bytes, which is
        // the Size checked on the screenshot attachment further down.
        Assert.Null(report.SetScreenshot(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D }));
        // The cast to AsyncRelayCommand lets the test await the whole send, uploads included. A
        // plain Execute would return before the ticket number is set.
        await ((AsyncRelayCommand)report.SendCommand).ExecuteAsync(null);

        // ErrorText is passed as the failure message, so a failed send shows why.
        Assert.True(report.IsDone, report.ErrorText);
        Assert.StartsWith("TT-", report.TicketNumber);
        Assert.Null(report.WarningText);
        // Finds the new ticket among the caller's tickets by the number the view model showed. It
        // then loads the full record, which carries the attachment list.
        var row = Assert.Single((await support.Client.GetMineAsync()).Value!.Items, t => t.Number == report.TicketNumber);
        var ticket = (await support.Client.GetTicketAsync(row.Id)).Value!;
        Assert.Contains(ticket.Attachments, a => a.Kind == "screenshot" && a.Size == 12);
        // The logs go up as a zip. Only a nonzero size is checked, since the bundle's length
        // depends on the device info and the time.
        Assert.Contains(ticket.Attachments, a => a.Kind == "logs" && a.ContentType == "application/zip" && a.Size > 0);

        // "Save logs", as ReportProblemWindow writes it.
        var saveLogs = 0;
        // SaveLogsCommand only raises SaveLogsRequested and leaves the file to the window. The
        // test therefore counts the event, then builds the same bundle itself.
        report.SaveLogsRequested += () => saveLogs++;
        report.SaveLogsCommand.Execute(null);
        Assert.Equal(1, saveLogs);
        var now = DateTime.UtcNow;
        var path = Path.Combine(TestSetup.Home, "saved-logs.zip");
        // The bundle is built from the same log folder, with device info for the current time. The
        // asserts after it check its order and its redaction.
        await File.WriteAllBytesAsync(path, await SupportLogBundle.CreateAsync(support.Environment.LogFolder, support.Environment.DeviceInfoText(null, now), now));

        using var zip = ZipFile.OpenRead(path);
        // The device-info entry comes first in the zip, ahead of the logs/ entries.
        Assert.Equal(SupportLogBundle.DeviceInfoEntry, zip.Entries[0].FullName);
        using var reader = new StreamReader(zip.GetEntry("logs/tests15-support.log")!.Open());
        var log = await reader.ReadToEndAsync();
        // The password value is masked in place and the rest of that line is kept. The [Body]
        // line's text is gone entirely, while the plain sync line survives.
        Assert.Contains("password=*** ok", log);
        Assert.Contains("[Sync] inbox finished", log);
        Assert.DoesNotContain("hunter2", log);
        Assert.DoesNotContain("Dear Asha", log);
    }

    // ---- 43: my reports ---------------------------------------------------------------------------

    [Fact]
    public async Task MyReports_AnsweredReport_TakesAFileAndAReply_ButNotAFileOver10MB()
    {
        await StandIn.ResetAsync();
        var support = Support();
        // The report is submitted directly, then the /_test answer endpoint posts a staff reply
        // with status needInfo. That is the state the rest of the test starts from.
        var sent = await support.SubmitAsync(StandIn.Draft("Calendar shows the wrong week"));
        await StandIn.PostAsync($"/_test/support/tickets/{sent.Number}/answer", new { body = "Which time zone is your Mac set to?", status = "needInfo" });

        var mine = new MyReportsViewModel(support);
        await mine.LoadAsync();
        var row = Assert.Single(mine.Items, r => r.Number == sent.Number);
        // The unread staff answer marks the row as having a new reply.
        Assert.True(row.HasNewReply);
        // Awaiting the typed command means the ticket's events and detail are loaded before the
        // asserts that read them.
        await ((AsyncRelayCommand<TicketRow>)mine.OpenCommand).ExecuteAsync(row);
        Assert.Contains(mine.Events, e => e.FromStaff && e.Body == "Which time zone is your Mac set to?");
        Assert.True(mine.CanAddFile);

        // Over 10 MB is refused before anything is uploaded.
        await mine.AddFileAsync(new byte[10 * 1024 * 1024 + 1], "huge.log", "text/plain");
        // The file was 10,485,761 bytes, one more than 10 × 1024 × 1024. The refusal lands in
        // DetailError, and the empty Attachments list shows nothing reached the ticket.
        Assert.Equal("The file is too large. A screenshot can be up to 5 MB, logs and other files up to 10 MB.", mine.DetailError);
        Assert.Empty(mine.Detail!.Attachments);

        // A small text file under the limit is accepted and listed with kind "file" and its given
        // name.
        await mine.AddFileAsync("TZ=Asia/Kolkata"u8.ToArray(), "timezone.txt", "text/plain");
        Assert.Equal("File added.", mine.DetailInfo);
        Assert.Single(mine.Detail!.Attachments, a => a.Kind == "file" && a.FileName == "timezone.txt");

        mine.ReplyText = "India, Asia/Kolkata.";
        await ((AsyncRelayCommand)mine.SendReplyCommand).ExecuteAsync(null);
        Assert.Equal("Reply sent.", mine.DetailInfo);
        // A sent reply clears the reply box.
        Assert.Equal("", mine.ReplyText);
        Assert.Contains(mine.Events, e => !e.FromStaff && e.Body == "India, Asia/Kolkata.");
        // After the user's reply the ticket's status reads triaged instead of needInfo.
        Assert.Equal("triaged", mine.Detail!.Status);
    }

    // ---- 44: crash reports ------------------------------------------------------------------------

    [Fact]
    public async Task Crash_LeavesOnePendingSummary_ThatTheNextStartSendsAndClears()
    {
        await StandIn.ResetAsync();
        // Built the same way as in Support, so PendingCrashPath names the same per-user file
        // throughout this test.
        var env = SupportEnvironment.ForHost(new LinuxBuild("1.0.0"), null);
        var client = new SupportClient(env, StandIn.Log, StandIn.Tokens);
        // Removes a pending crash left by an earlier run, so the single-file count below reflects
        // this test alone.
        File.Delete(env.PendingCrashPath);

        // What the unhandled-exception handlers call, twice: the second crash replaces the first.
        var crashes = new CrashReporter(env, client, StandIn.Log);
        // Thrown gives each exception a real stack. The second Record replaces the first, as the
        // single pending-crash* file and its IOException type show.
        crashes.Record(Thrown(() => throw new InvalidOperationException("first")));
        // The message carries a password value, so the sent summary can be checked for masking.
        crashes.Record(Thrown(() => throw new IOException("mailbox sync failed password=hunter2")));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(env.PendingCrashPath)!, "pending-crash*"));
        Assert.Equal(typeof(IOException).FullName, crashes.ReadPending()!.ExceptionType);

        // The next launch: a new reporter and the support service started as DesktopServices does;
        // RetryNow is the prompt send a returning connection triggers, so the test needn't wait 20 s.
        var nextRun = new CrashReporter(env, client, StandIn.Log);
        // The service is handed the reporter so its start-up work can send the pending summary.
        // Disposing it at the end of the block stops that work before the asserts run.
        using (var service = new SupportService(client, env, new SupportOutbox(env), StandIn.Log, nextRun))
        {
            service.Start();
            service.RetryNow();
            // Polls up to 100 times at 100 ms, about 10 s, until the pending file is gone. If the
            // send never happens, the asserts after the loop fail.
            for (var i = 0; i < 100 && File.Exists(env.PendingCrashPath); i++) await Task.Delay(100);
        }
        // ReadPending returns null once the sent summary has been cleared.
        Assert.Null(nextRun.ReadPending());

        // The server's list of received crashes holds exactly one entry, so the first crash was
        // never sent.
        var received = JsonNode.Parse(await Desk.GetStringAsync("/_test/support/crashes"))!.AsArray();
        var summary = Assert.Single(received)!["summary"]!;
        Assert.Equal(typeof(IOException).FullName, (string?)summary["exceptionType"]);
        // The message is masked before upload, in the same password=*** form as the log redaction.
        Assert.Equal("mailbox sync failed password=***", (string?)summary["message"]);
        Assert.Equal("1.0.0", (string?)summary["appVersion"]);
    }

    // ---- 45: the update banner --------------------------------------------------------------------

    [Fact]
    public async Task UpdateBanner_ShowsANewerBuild_AndInsistsBelowTheMinimum()
    {
        await StandIn.ResetAsync();
        // Publishes 2.0.0 with no minimum, so the running 1.0.0 build sees an optional update.
        await StandIn.ReleaseAsync("2.0.0", minimum: null);
        var platform = new LinuxBuild("1.0.0");
        // One LinuxBuild gives both the checker and the banner the running version 1.0.0.
        var banner = new UpdateBannerViewModel(new UpdateCheckService(platform, StandIn.Log), platform, StandIn.Log, StandIn.Ui);

        await banner.CheckNowAsync();
        Assert.True(banner.IsVisible);
        Assert.False(banner.IsRequired);
        Assert.Equal("Update available", banner.Title);
        Assert.Equal("2.0.0", banner.Version);
        // An optional banner can be dismissed, which hides it.
        banner.DismissCommand.Execute(null);
        Assert.False(banner.IsVisible);

        // A newer build that the running one is below the minimum for: shown again, and it stays.
        await StandIn.ReleaseAsync("2.1.0", minimum: "1.5.0");
        // The release is now 2.1.0 with minimum 1.5.0, and the running 1.0.0 is below that
        // minimum. The check shows the banner again despite the earlier dismiss and marks it
        // required.
        await banner.CheckNowAsync();
        Assert.True(banner.IsVisible);
        Assert.True(banner.IsRequired);
        Assert.Equal("Update required", banner.Title);
        Assert.Equal("2.1.0", banner.Version);
        // A required banner can't be dismissed, while Update stays available.
        Assert.False(banner.DismissCommand.CanExecute(null));
        Assert.True(banner.UpdateCommand.CanExecute(null));
    }

    // ---- 46: the plan card ------------------------------------------------------------------------

    [Fact]
    public async Task PlanCard_UnpaidAnswer_ShowsTheTrialWithNoCreditLeft()
    {
        await StandIn.ResetAsync();
        // Access returns the identity, a rechecker and the portal client. RecheckNowAsync loads
        // the server's access answer into the identity before Settings reads it.
        var (identity, recheck, portal) = StandIn.Access();
        await recheck.RecheckNowAsync();
        // A fresh folder per run keeps this mail cache and account list apart from other tests.
        var folder = Path.Combine(TestSetup.Home, "plan-" + Guid.NewGuid().ToString("N"));
        using var store = new LiteDbDataStore(StandIn.Log, null, Path.Combine(folder, "mail-cache.db"));
        var accounts = new AccountManagerService(new ImapClientFactory(), StandIn.Log, store, null, folder);
        // NoDialogs answers every question with no and every prompt with nothing, so nothing here
        // can wait on a dialog.
        var settings = new SettingsViewModel(accounts, new ImapClientFactory(), new NoDialogs(), StandIn.Ui, StandIn.Log, identity, portal, StandIn.Ui);

        await settings.LoadSubscriptionAsync();

        Assert.Equal("Trial", settings.PlanName);
        Assert.False(settings.IsPaidPlan);
        // UsageText is one string of lines. The first three are compared exactly; the last is
        // checked by pattern because the storage used varies.
        var lines = settings.UsageText.Split(Environment.NewLine);
        Assert.Equal(new[]
        {
            "Trial credit: ₹0.00 left of ₹0.00 (100% used)",
            "Credit is running low — AI features switch off when it reaches zero.",
            "AI usage this month: ₹0.00",
        }, lines[..3]);
        // Only the storage line's shape is fixed: any digits and dots, against a 1 GB quota.
        Assert.Matches(@"^Storage: [\d.]+ of 1 GB used$", lines[^1]);
    }

    // ---- refusals ---------------------------------------------------------------------------------

    [Fact]
    public async Task Outbox_ReportsQueuedOverSevenDaysAgo_AreDroppedNotSent()
    {
        await StandIn.ResetAsync();
        // The clock starts eight days back. The service reads it through the lambda, so
        // reassigning now below moves time for whatever is queued next.
        var now = DateTimeOffset.UtcNow.AddDays(-8);
        var support = Support(() => now);

        // With StandIn pointed at another address, both submits come back Queued. Each sits in the
        // outbox with the clock's time at that moment.
        StandIn.Configure("http://127.0.0.1:9");
        Assert.Equal(SubmitStatus.Queued, (await support.SubmitAsync(StandIn.Draft("Queued eight days ago"))).Status);
        // Two days later, so the second report is queued six days back.
        now = now.AddDays(2);
        Assert.Equal(SubmitStatus.Queued, (await support.SubmitAsync(StandIn.Draft("Queued six days ago"))).Status);
        // Back to real time and the real server before flushing. The first item is now eight days
        // old and the second six.
        now = DateTimeOffset.UtcNow;
        StandIn.Configure(StandIn.BaseUrl);

        // FlushQueueAsync returns the number sent: 1, the six-day report. PendingCount of 0 shows
        // the eight-day one left the queue without being sent.
        Assert.Equal(1, await support.FlushQueueAsync());
        Assert.Equal(0, support.PendingCount);
        var titles = (await support.Client.GetMineAsync()).Value!.Items.Select(t => t.Title).ToList();
        Assert.Contains("Queued six days ago", titles);
        Assert.DoesNotContain("Queued eight days ago", titles);
    }

    // ---- helpers ----------------------------------------------------------------------------------

    /// <summary>StandIn.Support(), with a clock the outbox can be aged by.</summary>
    private static SupportService Support(Func<DateTimeOffset>? clock = null)
    {
        // Each call gets a fresh SupportEnvironment for a 1.0.0 Linux build. Its outbox lives on
        // disk, so items an earlier test left behind are removed before the service sees them.
        var env = SupportEnvironment.ForHost(new LinuxBuild("1.0.0"), null);
        var outbox = new SupportOutbox(env);
        foreach (var left in outbox.List()) outbox.Remove(left);
        return new SupportService(new SupportClient(env, StandIn.Log, StandIn.Tokens), env, outbox, StandIn.Log, clock: clock);
    }

    /// <summary>An exception with a real stack, as an unhandled one arrives.</summary>
    private static Exception Thrown(Action action)
    {
        // Throwing and catching fills in the stack trace that the crash reporter records.
        try { action(); }
        catch (Exception ex) { return ex; }
        // Reached only when the action returns without throwing.
        throw new InvalidOperationException("nothing was thrown");
    }

    /// <summary>
    /// Every dialog answers no or null, so the Settings view model never waits on a person.
    /// </summary>
    private sealed class NoDialogs : IDialogService
    {
        public void ShowMessage(string title, string message) { }
        public void ShowError(string title, string error) { }
        public bool AskQuestion(string title, string question) => false;
        public Task<string?> GetInputAsync(string title, string prompt, string defaultValue = "") => Task.FromResult<string?>(null);
        public Task<DateTime?> PickDateTimeAsync(string title, DateTime defaultTime) => Task.FromResult<DateTime?>(null);
        public Task<bool> AskQuestionAsync(string title, string message) => Task.FromResult(false);
        public void ShowSignatureEditor() { }
        public string? ShowSaveFileDialog(string defaultFileName) => null;
        public Task<List<string>?> PickAttachmentFilesAsync() => Task.FromResult<List<string>?>(null);
    }
}
