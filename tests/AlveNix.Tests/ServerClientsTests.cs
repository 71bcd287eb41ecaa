/*
 * Runs the app's server clients end to end against a local HTTP test server, one test per job and
 * then the denials and failures the clients handle. Each test first resets the server's seed state
 * through its /_test control endpoints. It may then inject an access level, a release, templates
 * or faults, build the clients the way the app does, and assert on what they return. The static
 * StandIn helper holds the shared control HttpClient, logger and token provider. It rewrites
 * ApiEndpoints configuration so the clients reach BaseUrl, and it signs the test user in on first
 * token request. Endpoint configuration and AccessRemovedSignal are static, so tests rely on
 * ResetAsync restoring the endpoints and on unsubscribing from the signal afterwards.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text;
using AlveNix.Core.AppData;
using AlveNix.Core.Auth;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Records;
using AlveNix.Core.Security;
using AlveNix.Core.Services;
using AlveNix.Core.Support;
using AlveNix.Core.Templates;
using AlveNix.Core.Updates;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Telnotor.Identity.Client;
using Telnotor.Identity.Client.Wpf;
using Xunit;

namespace AlveNix.Tests;

/// <summary>
/// Core's clients of the company's servers, built as the desktop app builds them, against the
/// stand-in server (stubs/StandInServer, started before the tests): one test a job, then the
/// denials and failures the clients handle.
/// </summary>
public class ServerClientsTests
{
    [Fact]
    public async Task Records_FiledMessage_IsBrowsedSearchedAndOpened()
    {
        // RecordsAsync resets the server, rechecks access so the identity gets its level, and
        // refreshes the Records session; without CanFile, FileMessageAsync's First call would find
        // no workspace and throw.
        var (_, api, session) = await StandIn.RecordsAsync();
        Assert.True(session.CanFile);

        // FileMessageAsync generates a fresh Message-ID on every call, so the server must not
        // report a duplicate here.
        var (workspace, filed) = await StandIn.FileMessageAsync(api, session, "Invoice 4711 for the roof repair");
        Assert.True(filed.Success, filed.Error);
        Assert.False(filed.Duplicate);

        // Browses page 1 with up to 50 rows of the filed workspace, with both optional arguments
        // null. The row is matched by id because the seed may hold other records, so total is only
        // required to be at least one.
        var (items, total, error) = await api.BrowseAsync(workspace, null, null, 1, 50);
        Assert.Null(error);
        var row = Assert.Single(items, r => r.Id.ToString() == filed.RecordId);
        Assert.Equal("Invoice 4711 for the roof repair", row.Subject);
        Assert.True(total >= 1);

        // "roof" occurs in the filed subject, so the search must return the browsed row's id among
        // its hits.
        var (found, _, searchError) = await api.SearchAsync(new VaultSearchFilters { Query = "roof" }, 1, 20);
        Assert.Null(searchError);
        Assert.Contains(found, r => r.Id == row.Id);

        // The detail lists the stored objects; exactly one must end in .eml, the part
        // FileMessageAsync uploaded, and its downloaded bytes must still contain the body text.
        var detail = await api.GetRecordAsync(filed.RecordId!);
        Assert.NotNull(detail);
        var eml = Assert.Single(detail!.Objects, o => o.FileName.EndsWith(".eml"));
        var (bytes, downloadError) = await api.DownloadObjectAsync(filed.RecordId!, eml.Id);
        Assert.Null(downloadError);
        Assert.Contains("roof repair", Encoding.UTF8.GetString(bytes!));
    }

    [Fact]
    public async Task Ask_OncePaid_AnswersFromFiledRecordsWithCitations()
    {
        // The reset comes first and the Full level is set after it; RecordsAsync is then called
        // with reset false, because a second reset would undo that level before the recheck reads
        // it.
        await StandIn.ResetAsync();
        await StandIn.PostAsync("/_test/access-level", new { level = "Full" });
        var (identity, api, session) = await StandIn.RecordsAsync(reset: false);
        Assert.True(identity.IsAiEnabled);
        var (_, filed) = await StandIn.FileMessageAsync(api, session, "Scaffolding permit for Baker Street");

        // The same InlineUi instance is passed twice because it implements both IDispatcherService
        // and ILinkService, and it runs dispatched work on the calling thread.
        var ask = new AskTelnotorViewModel(api, session, identity, StandIn.Ui, StandIn.Ui);
        Assert.True(ask.CanAsk);
        ask.Question = "Where is the scaffolding permit?";
        // Casting to AsyncRelayCommand lets the test await ExecuteAsync, so the answer and
        // citations are set before the assertions run.
        await ((AsyncRelayCommand)ask.AskCommand).ExecuteAsync(null);

        // ErrorText is the assertion message, so a failing run shows the client's error text.
        Assert.False(ask.HasError, ask.ErrorText);
        Assert.Contains("Scaffolding permit for Baker Street", ask.Answer);
        Assert.Contains(ask.Citations, c => c.RecordId == filed.RecordId);
    }

    [Fact]
    public async Task Support_SubmittedReport_IsListedAndOpened()
    {
        await StandIn.ResetAsync();
        var support = StandIn.Support();

        // A sent report comes back with a number starting "TT-", and nothing is left waiting in
        // the outbox.
        var sent = await support.SubmitAsync(StandIn.Draft("The filing panel stays empty"));
        Assert.Equal(SubmitStatus.Sent, sent.Status);
        Assert.StartsWith("TT-", sent.Number);
        Assert.Equal(0, support.PendingCount);

        // The user's list is searched for the number returned at submit, and that row's id is then
        // used to open the full report.
        var mine = await support.Client.GetMineAsync();
        Assert.True(mine.Ok, mine.Error);
        var row = Assert.Single(mine.Value!.Items, t => t.Number == sent.Number);
        var ticket = await support.Client.GetTicketAsync(row.Id);
        Assert.True(ticket.Ok, ticket.Error);
        Assert.Equal("The filing panel stays empty", ticket.Value!.Title);
    }

    [Fact]
    public async Task Registration_UnpaidAnswer_LeavesTheSessionReadOnly()
    {
        await StandIn.ResetAsync();
        // No access level is posted after the reset, so the recheck reads the seed's answer for
        // the test user.
        var (identity, recheck, _) = StandIn.Access();

        await recheck.RecheckNowAsync();

        // A registered but unpaid answer gives ReadOnly: mail sync stays allowed while sending,
        // calendar events and AI are off. The level is not stale because it was just fetched.
        Assert.True(identity.IsRegistered);
        Assert.Equal(PortalAccessLevel.ReadOnly, identity.AccessLevel);
        Assert.False(identity.AccessLevelIsStale);
        Assert.True(identity.CanSyncMail);
        Assert.False(identity.CanSendMail);
        Assert.False(identity.CanCreateCalendarEvent);
        Assert.False(identity.IsAiEnabled);
    }

    [Fact]
    public async Task UpdateCheck_OffersTheSignedNewerBuild_AndDownloadsItVerified()
    {
        await StandIn.ResetAsync();
        // The release is 2.0.0 with a minimum of 1.5.0, and LinuxBuild reports 1.0.0, which is
        // below the minimum. That is why the offer must be required and not optional.
        await StandIn.ReleaseAsync("2.0.0", minimum: "1.5.0");
        var updates = new UpdateCheckService(new LinuxBuild("1.0.0"), StandIn.Log);

        var offer = await updates.CheckNowAsync();

        Assert.NotNull(offer);
        Assert.Equal("2.0.0", offer!.Release.Version);
        Assert.True(offer.IsRequired);
        // The downloaded file must pass verification and hash to the Sha256 that the release
        // advertised.
        var download = await updates.DownloadAsync(offer.Release);
        Assert.True(download.IsVerified, download.Detail);
        Assert.Equal(offer.Release.Sha256, download.Sha256);
        Assert.True(File.Exists(download.FilePath));
    }

    [Fact]
    public async Task ReplyTemplates_SavedPersonalTemplate_IsReadBackBesideTheCompanyOnes()
    {
        await StandIn.ResetAsync();
        // A company template is seeded through the control endpoint so the assertions can check
        // that saving a personal one keeps both kinds in Templates.
        await StandIn.PostAsync("/_test/reply-templates", new { name = "Company hello", subject = "Hi", body = "Hello from us." });
        var templates = new ReplyTemplatesService(StandIn.Log, StandIn.Tokens);

        // SavePersonalAsync returns null on success or an error text otherwise. Templates then
        // holds the new entry, marked as not a company template and carrying a non-empty id.
        var error = await templates.SavePersonalAsync(new ReplyTemplate { Name = "Running late", Subject = "Late", Body = "Ten minutes late." });

        Assert.Null(error);
        var mine = Assert.Single(templates.Templates, t => t.Name == "Running late");
        Assert.False(mine.IsCompany);
        Assert.NotEqual(Guid.Empty, mine.Id);
        Assert.Equal("Ten minutes late.", mine.Body);
        Assert.Contains(templates.Templates, t => t.IsCompany && t.Name == "Company hello");
    }

    // ---- denials and failures ---------------------------------------------------------------

    [Fact]
    public async Task Upsell403_UnpaidAsk_StopsAtTheAiCheckAndTheServerSaysPlan()
    {
        // No access level is posted, so the seed leaves the user without AI.
        var (identity, api, session) = await StandIn.RecordsAsync();
        Assert.False(identity.IsAiEnabled);

        var ask = new AskTelnotorViewModel(api, session, identity, StandIn.Ui, StandIn.Ui);
        // CanAsk is false while the Records session is enabled, which shows the AI check blocks
        // asking, not Records itself. Running the command anyway must then set the plan message.
        Assert.False(ask.CanAsk);
        Assert.True(session.IsEnabled);
        ask.Question = "anything about invoices?";
        await ((AsyncRelayCommand)ask.AskCommand).ExecuteAsync(null);
        Assert.Equal("Records AI isn't in your plan yet — ask your administrator.", ask.ErrorText);

        // The server refuses it too, with the upsell reason the client turns into the plan message.
        var (result, error) = await api.AskAsync("anything about invoices?");
        // The server's refusal yields no result, and the client maps it to the same plan text the
        // view model shows.
        Assert.Null(result);
        Assert.Equal("Records AI isn't in your plan yet — ask your administrator.", error);
    }

    [Fact]
    public async Task NotAvailable404_ReadsAsAMissingFeatureNotAsAFailure()
    {
        var (_, api, _) = await StandIn.RecordsAsync();
        // Two prefixes are marked not-available: the support endpoints and the tenants endpoints,
        // which the folder-rules call is expected to hit.
        await StandIn.FaultAsync(new { path = "/portal/api/v1/support", kind = "not-available" });
        await StandIn.FaultAsync(new { path = "/portal/api/v1/tenants/", kind = "not-available" });

        var support = StandIn.Support();
        var sent = await support.SubmitAsync(StandIn.Draft("Nobody hears this"));
        // A not-available answer is final: the report is not queued, unlike when the server can't
        // be reached at all.
        Assert.Equal(SubmitStatus.NotAvailable, sent.Status);
        Assert.Equal(0, support.PendingCount);

        // Unsupported true with Ok false tells a missing feature apart from an ordinary error.
        var rules = await api.GetFolderRulesAsync();
        Assert.True(rules.Unsupported);
        Assert.False(rules.Ok);
    }

    [Fact]
    public async Task AccessRemoved401_RaisesTheSignal_AndKeepsTheLastGoodList()
    {
        await StandIn.ResetAsync();
        await StandIn.PostAsync("/_test/reply-templates", new { name = "Kept", subject = "K", body = "Still here." });
        var templates = new ReplyTemplatesService(StandIn.Log, StandIn.Tokens);
        // A successful refresh first, so there is a last good list for the failing refreshes to
        // keep.
        await templates.RefreshAsync();
        Assert.Contains(templates.Templates, t => t.Name == "Kept");

        // A local counter with a named handler lets the finally block unsubscribe. The event is
        // static, so a handler left attached would also count raises from other tests.
        var raised = 0;
        void OnRaised() => raised++;
        AccessRemovedSignal.Raised += OnRaised;
        try
        {
            // A plain 401 whose body merely mentions the code is not the signal.
            await StandIn.FaultAsync(new { path = "/portal/api/v1/me/reply-templates", status = 401, body = new { error = "access_removed" }, times = 1 });
            // The fault above is limited to one reply by times = 1, so it hits this refresh only.
            await templates.RefreshAsync();
            Assert.Equal(0, raised);

            // This fault kind has no times limit; one refresh under it must raise the signal
            // exactly once.
            await StandIn.FaultAsync(new { path = "/portal/api/v1/me/reply-templates", kind = "access-removed" });
            await templates.RefreshAsync();
            Assert.Equal(1, raised);
        }
        finally
        {
            AccessRemovedSignal.Raised -= OnRaised;
        }
        // After both failures, the template from the good refresh is still listed.
        Assert.Contains(templates.Templates, t => t.Name == "Kept");
    }

    [Fact]
    public async Task RefusedRegistration_GoesReadOnly_WhileNoAnswerKeepsTheLevel()
    {
        await StandIn.ResetAsync();
        // Full is set and read first, so the later steps can show whether a failure lowers it.
        await StandIn.PostAsync("/_test/access-level", new { level = "Full" });
        var (identity, recheck, portal) = StandIn.Access();
        await recheck.RecheckNowAsync();
        Assert.Equal(PortalAccessLevel.Full, identity.AccessLevel);

        // A single 503 is no answer at all: it is not counted as refused, and the level stays
        // Full.
        await StandIn.FaultAsync(new { path = "/portal/api/v1/me/registration", kind = "unavailable", times = 1 });
        await recheck.RecheckNowAsync();
        Assert.False(portal.LastRegistrationWasRefused);
        Assert.Equal(503, portal.LastRegistrationHttpStatus);
        Assert.Equal(PortalAccessLevel.Full, identity.AccessLevel);

        // A refused registration answers 403, which drops the level to ReadOnly and turns sending
        // off.
        await StandIn.FaultAsync(new { path = "/portal/api/v1/me/registration", kind = "refused" });
        await recheck.RecheckNowAsync();
        Assert.True(portal.LastRegistrationWasRefused);
        Assert.Equal(403, portal.LastRegistrationHttpStatus);
        Assert.Equal(PortalAccessLevel.ReadOnly, identity.AccessLevel);
        Assert.False(identity.CanSendMail);
    }

    [Fact]
    public async Task UpdateFeed_BadSignatureUnknownKeyOrAlteredInstaller_IsRefused()
    {
        await StandIn.ResetAsync();
        // With no minimum version the offer is optional, but the signature and hash checks must
        // still hold.
        await StandIn.ReleaseAsync("3.0.0", minimum: null);
        var updates = new UpdateCheckService(new LinuxBuild("1.0.0"), StandIn.Log);

        // Each tamper mode is paired with the ManifestStatus it must produce. The fetch is Invalid
        // with a detail starting with that status name, and CheckNowAsync offers nothing from such
        // a manifest.
        foreach (var (mode, status) in new[] { ("signature", ManifestStatus.BadSignature), ("key", ManifestStatus.UnknownKey) })
        {
            await StandIn.PostAsync("/_test/updates/tamper", new { mode });
            var fetch = await updates.FetchManifestAsync();
            Assert.Equal(FetchOutcome.Invalid, fetch.Outcome);
            Assert.StartsWith(status.ToString(), fetch.Detail);
            Assert.Null(await updates.CheckNowAsync());
        }

        // Installer tampering leaves the manifest valid, so an offer appears, but the downloaded
        // bytes no longer match the advertised hash.
        await StandIn.PostAsync("/_test/updates/tamper", new { mode = "installer" });
        var offer = await updates.CheckNowAsync();
        Assert.NotNull(offer);
        // A file left by an earlier run is deleted first, so the final File.Exists check proves
        // the mismatched download was not kept.
        if (File.Exists(UpdateDownload.DownloadPath("3.0.0"))) File.Delete(UpdateDownload.DownloadPath("3.0.0"));
        var download = await updates.DownloadAsync(offer!.Release);
        Assert.Equal(DownloadOutcome.Mismatched, download.Outcome);
        Assert.False(File.Exists(UpdateDownload.DownloadPath("3.0.0")));
    }

    [Fact]
    public async Task Support_OfflineReport_IsQueuedInTheOutbox_AndSentWhenBackOnline()
    {
        await StandIn.ResetAsync();
        var support = StandIn.Support();

        // Nothing listens on the discard port: the Portal can't be reached at all.
        StandIn.Configure("http://127.0.0.1:9");
        // With the server unreachable, the report is queued in the outbox and not dropped.
        var queued = await support.SubmitAsync(StandIn.Draft("Written on the train"));
        Assert.Equal(SubmitStatus.Queued, queued.Status);
        Assert.Equal(1, support.PendingCount);

        // Pointing back at BaseUrl lets FlushQueueAsync send the queued report, and it returns a
        // count of 1 sent.
        StandIn.Configure(StandIn.BaseUrl);
        Assert.Equal(1, await support.FlushQueueAsync());
        Assert.Equal(0, support.PendingCount);
        var mine = await support.Client.GetMineAsync();
        Assert.Contains(mine.Value!.Items, t => t.Title == "Written on the train");
    }
}

/// <summary>Steers the stand-in server and builds Core's clients the way DesktopServices does.</summary>
internal static class StandIn
{
    /// <summary>
    /// STANDIN_URL overrides the server address; otherwise local port 5080 is used.
    /// </summary>
    public static readonly string BaseUrl = Environment.GetEnvironmentVariable("STANDIN_URL") ?? "http://127.0.0.1:5080";

    /// <summary>The stand-in's update-signing key, as the app's appsettings.json names it.</summary>
    private const string TrustedKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzik2zf2++2KEbSrWvWN+oJ7WBJo3qiHgKQV2WQKeSMwI/SnD5oB78DV21uD9moOArpGxi2GiW8+G6Gm1oOp6TA==";
    /// <summary>The one test user: the sign-in stand-in's (stubs/SignInServer/appsettings.json) and the directory's (seed.json).</summary>
    private const string Sub = "5e0f0000-0000-4000-8000-000000000001", Email = "tester@alvenix.test";
    /// <summary>
    /// The same tenant goes into the signed-in claims and into every filing item, so both refer to
    /// one tenant.
    /// </summary>
    private static readonly Guid Tenant = Guid.Parse("7b1e4d2a-9c3f-4a6b-8e5d-1f2a3b4c5d6e");
    private static readonly string SignInUrl = Environment.GetEnvironmentVariable("SIGNIN_URL") ?? "http://127.0.0.1:5090";

    /// <summary>
    /// The control client keeps its own BaseAddress; Configure does not move it, so reset and fault
    /// calls still reach the server while the portal points elsewhere.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = new Uri(BaseUrl) };
    public static readonly ILoggerService Log = new AppLogger("AlveNix.Tests");
    /// <summary>
    /// One token provider is shared by all tests, so the interactive sign-in happens only when no
    /// token is available.
    /// </summary>
    public static readonly IAccessTokenProvider Tokens = new SignedInTokens();
    public static readonly InlineUi Ui = new();

    /// <summary>Back to the seed, with the app's settings pointing at the stand-in.</summary>
    public static async Task ResetAsync()
    {
        // Configure runs before the reset, which undoes any earlier test that pointed the portal
        // somewhere unreachable.
        Configure(BaseUrl);
        (await Http.PostAsync("/_test/reset", null)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Builds in-memory settings in which portal and calendar calls go to the same server and a
    /// single trusted update key sits at index 0. The update tests rely on that key: a manifest
    /// signed with a different key is reported as UnknownKey.
    /// </summary>
    public static void Configure(string portalUrl) => ApiEndpoints.Configure(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ApiEndpoints:PortalApiUrl"] = portalUrl,
            ["ApiEndpoints:CalendarApiUrl"] = portalUrl,
            ["Updates:TrustedKeys:0"] = TrustedKey,
        }).Build());

    /// <summary>
    /// EnsureSuccessStatusCode makes a failed control call throw, so a test stops before asserting
    /// against the wrong state.
    /// </summary>
    public static async Task PostAsync(string path, object body)
        => (await Http.PostAsJsonAsync(path, body)).EnsureSuccessStatusCode();

    public static Task FaultAsync(object fault) => PostAsync("/_test/faults", fault);

    /// <summary>
    /// The release is published for ThisProduct.Name on "linux", matching the Platform that
    /// LinuxBuild reports.
    /// </summary>
    public static Task ReleaseAsync(string version, string? minimum)
        => PostAsync("/_test/updates/releases", new { product = ThisProduct.Name, platform = "linux", version, minimumSupportedVersion = minimum });

    public static IdentitySession SignedIn()
    {
        var identity = new IdentitySession();
        // The identity is built straight from sub, email and tenant_id claims, without any token
        // exchange.
        identity.SetFromClaims(new[] { new Claim("sub", Sub), new Claim("email", Email), new Claim("tenant_id", Tenant.ToString()) });
        return identity;
    }

    /// <summary>The access re-check with its registration client, for a signed-in user.</summary>
    public static (IdentitySession, AccessRecheckService, PortalApiService) Access()
    {
        var identity = SignedIn();
        var portal = new PortalApiService(Log, Tokens);
        // A new AccessStateStore is created on every call. The portal client is also returned so
        // tests can read the status of its last registration call.
        return (identity, new AccessRecheckService(portal, identity, Log, new AccessStateStore()), portal);
    }

    /// <summary>A signed-in user whose access level came from the stand-in, and a refreshed Records session.</summary>
    public static async Task<(IdentitySession, RecordsApiClient, RecordsSession)> RecordsAsync(bool reset = true)
    {
        // Callers that set an access level first pass reset false, so that level survives into the
        // recheck.
        if (reset) await ResetAsync();
        var (identity, recheck, _) = Access();
        await recheck.RecheckNowAsync();
        var api = new RecordsApiClient(identity, Log, Tokens);
        var session = new RecordsSession(api, identity, Log);
        await session.RefreshAsync();
        return (identity, api, session);
    }

    /// <summary>Files one message the way FilingService's worker sends it: the .eml as the "message" part.</summary>
    public static async Task<(Guid Workspace, FilingResult Result)> FileMessageAsync(RecordsApiClient api, RecordsSession session, string subject)
    {
        // Takes the first workspace the session allows filing to, passing null as the second
        // argument.
        var workspace = session.MasterData.Workspaces.First(w => session.CanFileTo(w.Id, null)).Id;
        // A new Guid in N format gives a unique Message-ID. The same value is passed for both id
        // arguments of FileAsync.
        var messageId = $"<{Guid.NewGuid():N}@alvenix.test>";
        // Headers are CRLF-separated and followed by a blank line. The body repeats the subject
        // and contains "roof repair", which the Records test looks for in the downloaded bytes.
        var eml = $"From: Asha Rao <asha.rao@alvenix.test>\r\nTo: {Email}\r\nSubject: {subject}\r\nMessage-ID: {messageId}\r\n"
                + $"Date: {DateTimeOffset.UtcNow:R}\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n{subject}: the roof repair is booked for Monday.\r\n";
        var item = new FilingQueueItem { TenantId = Tenant, TargetWorkspaceId = workspace, Subject = subject, SourceMessageId = messageId };
        // The whole message goes up as one part named "message" with content type message/rfc822.
        var parts = new[] { new RecordsApiClient.FilePart { PartName = "message", FileName = "message.eml", ContentType = "message/rfc822", Bytes = Encoding.UTF8.GetBytes(eml) } };
        var participants = new List<object> { new { address = "asha.rao@alvenix.test", name = "Asha Rao", role = "From" } };
        return (workspace, await api.FileAsync(item, messageId, messageId, DateTime.UtcNow, participants, Array.Empty<object>(), parts, CancellationToken.None));
    }

    /// <summary>Support as the app wires it, with an empty outbox.</summary>
    public static SupportService Support()
    {
        // The environment, client and outbox share one SupportEnvironment, built for a Linux 1.0.0
        // host.
        var env = SupportEnvironment.ForHost(new LinuxBuild("1.0.0"), null);
        var outbox = new SupportOutbox(env);
        // Removes entries left by earlier runs, so PendingCount starts at 0 and the queue tests
        // count only their own report.
        foreach (var left in outbox.List()) outbox.Remove(left);
        return new SupportService(new SupportClient(env, Log, Tokens), env, outbox, Log);
    }

    /// <summary>
    /// Every draft is a "problem" report with fixed steps and frequency; only the title varies.
    /// </summary>
    public static ReportDraft Draft(string title) => new("problem", title, "Steps: open the app, look.", "always", null, null, false);

    /// <summary>The sign-in client as DesktopServices builds it, with the browser stand-in (stubs/browser) first on PATH.</summary>
    public static TelnotorAuthClient TelnotorSignIn(ITokenStore tokens, [CallerFilePath] string thisFile = "")
    {
        // CallerFilePath supplies this source file's path at compile time; two levels up is the
        // folder that holds the browser stub directory.
        var browserStandIn = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile)!, "..", "..", "stubs", "browser"));
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The prefix check keeps repeated calls from stacking the directory on PATH; the ':'
        // separator is the Unix one.
        if (!path.StartsWith(browserStandIn + ":")) Environment.SetEnvironmentVariable("PATH", browserStandIn + ":" + path);
        // The browser's RedirectUri is handed to the client, so sign-in redirects come back to
        // this loopback listener.
        var browser = new LoopbackSystemBrowser("AlveNix");
        var options = new RnIdentityOptions { Authority = SignInUrl, ClientId = "telnotor-email-desktop" };
        return new TelnotorAuthClient(options, tokens, browser, NullLogger<TelnotorAuthClient>.Instance, browser.RedirectUri);
    }

    /// <summary>tokens.json, kept in memory.</summary>
    public sealed class MemoryTokenStore : ITokenStore
    {
        /// <summary>
        /// Holds at most one bundle: SaveAsync replaces it and ClearAsync drops it, so a load after
        /// a clear returns null.
        /// </summary>
        private TokenBundle? _tokens;
        public Task<TokenBundle?> LoadAsync(CancellationToken ct = default) => Task.FromResult(_tokens);
        public Task SaveAsync(TokenBundle tokens, CancellationToken ct = default) { _tokens = tokens; return Task.CompletedTask; }
        public Task ClearAsync(CancellationToken ct = default) { _tokens = null; return Task.CompletedTask; }
    }

    /// <summary>The portal's bearer token from the sign-in client, as the app's token provider gives it.</summary>
    public sealed class AuthTokens(TelnotorAuthClient auth) : IAccessTokenProvider
    {
        /// <summary>
        /// Hands out whatever token the sign-in client currently returns, including null.
        /// </summary>
        public Task<string?> GetAccessTokenAsync(CancellationToken ct = default) => auth.GetAccessTokenAsync(ct);
    }

    /// <summary>
    /// The test user's token from the sign-in stand-in, as the app gets it: signed in through the
    /// browser stand-in on first use, and again after a test ended that sign-in.
    /// </summary>
    private sealed class SignedInTokens : IAccessTokenProvider
    {
        /// <summary>
        /// The client starts with an empty store, so the first token request has to sign in.
        /// </summary>
        private readonly TelnotorAuthClient _auth = TelnotorSignIn(new MemoryTokenStore());
        /// <summary>
        /// A 1-slot gate serializes token requests, so concurrent tests can't start two sign-ins at
        /// once.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
        {
            await _gate.WaitAsync(ct);
            try
            {
                // A token the client already holds is returned as is; only when it has none does a
                // full login run, and a login error throws instead of returning null.
                if (await _auth.GetAccessTokenAsync(ct) is { } token) return token;
                var login = await _auth.LoginAsync(ct);
                return login.IsError ? throw new InvalidOperationException("The test user could not sign in: " + login.Error) : login.AccessToken;
            }
            finally
            {
                // The gate is released in finally, so a throwing or cancelled request doesn't
                // block later ones.
                _gate.Release();
            }
        }
    }
}

/// <summary>Runs UI work inline and opens no links: the tests have no UI thread.</summary>
internal sealed class InlineUi : IDispatcherService, ILinkService
{
    /// <summary>
    /// Runs the action immediately on the caller's thread.
    /// </summary>
    public void Invoke(Action action) => action();
    public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
    public void ShowEmojiPicker() { }
    public void RefreshUI() { }
    /// <summary>
    /// Does nothing, since there is no UI collection to synchronize.
    /// </summary>
    public void EnableCollectionSynchronization(System.Collections.IEnumerable collection, object lockObject) { }
    /// <summary>
    /// Completes at once without opening the link.
    /// </summary>
    public Task OpenAsync(string url) => Task.CompletedTask;
}

/// <summary>This machine as the update check sees it: a Linux build of the given version.</summary>
internal sealed class LinuxBuild(string version) : IUpdatePlatform
{
    public string Platform => "linux";
    public string CurrentVersion => version;
    /// <summary>
    /// Downloads go to the system temp directory, the place the tamper test checks and cleans
    /// through UpdateDownload.DownloadPath.
    /// </summary>
    public string DownloadDirectory => Path.GetTempPath();
    /// <summary>
    /// Returns an empty string and starts no installer.
    /// </summary>
    public Task<string> OpenInstallerAsync(string path) => Task.FromResult("");
}
