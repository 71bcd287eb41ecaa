/*
 * Tests the app's security jobs against two local HTTP services: the sign-in service at SignInUrl,
 * steered through its /_test endpoints, and the portal reached through StandIn. PinHasher and
 * PinLock are checked as pure functions. AccessGuard runs over a per-instance status folder and a
 * device data list kept to the test home. IdentitySession is taken through losing and regaining a
 * sign-in, AccountTransferService round-trips an account through a QR, and S/MIME is followed from
 * certificate import to an encrypted message. SecureCredentialHelper.Protector is static, so the
 * constructor swaps in a fresh one and Dispose puts the saved one back.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AlveNix.Core.Auth;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Security;
using AlveNix.Core.Security.SMime;
using AlveNix.Core.Services;
using AlveNix.Core.Templates;
using AlveNix.Core.ViewModels;
using CommunityToolkit.Mvvm.Input;
using MimeKit;
using MimeKit.Cryptography;
using Xunit;
using X509KeyUsageFlags = System.Security.Cryptography.X509Certificates.X509KeyUsageFlags;

namespace AlveNix.Tests;

/// <summary>
/// The Master PIN's rules, the access guard (remote removal, wipe, 24-hour offline
/// limit) against the sign-in stand-in (stubs/SignInServer), signing in again after the portal
/// stand-in (stubs/StandInServer) answers 401, the offline QR transfer and S/MIME.
/// </summary>
public class SecurityJobsTests : IDisposable
{
    /// <summary>
    /// The SIGNIN_URL environment variable overrides the local default.
    /// </summary>
    private static readonly string SignInUrl = Environment.GetEnvironmentVariable("SIGNIN_URL") ?? "http://127.0.0.1:5090";
    /// <summary>
    /// One shared client for the sign-in service's /_test control endpoints, addressed by relative
    /// paths.
    /// </summary>
    private static readonly HttpClient SignIn = new() { BaseAddress = new Uri(SignInUrl) };

    /// <summary>
    /// Captured when the instance is built, so Dispose restores whatever protector was set before
    /// this test.
    /// </summary>
    private readonly ICredentialProtector? _savedProtector = SecureCredentialHelper.Protector;
    /// <summary>
    /// Each test instance gets its own GUID-named folder, so status files and certificates from
    /// different tests don't collide.
    /// </summary>
    private readonly string _folder = Path.Combine(TestSetup.Home, "security-" + Guid.NewGuid().ToString("N"));

    public SecurityJobsTests()
    {
        // As the app sets it at start: stored secrets are kept under an AES-GCM key.
        SecureCredentialHelper.Protector = new AesGcmCredentialProtector(RandomNumberGenerator.GetBytes(32));
        Directory.CreateDirectory(_folder);
    }

    public void Dispose() => SecureCredentialHelper.Protector = _savedProtector;

    // ---- Master PIN -------------------------------------------------------------------------

    [Fact]
    public void NewPin_IsFourDigits_StoredOnlyHashed_RenewedAfter90Days_AndNeedsASignInWhenLostWithAccounts()
    {
        Assert.True(PinHasher.IsValidNewPin("0427"));
        // Three digits, five digits, a letter, digits from another script and null are all
        // refused; of these inputs only four ASCII digits pass.
        foreach (var bad in new[] { "042", "04271", "04a7", "٠٤٢٧", null })
            Assert.False(PinHasher.IsValidNewPin(bad));

        var stored = PinHasher.Hash("0427");
        Assert.DoesNotContain("0427", stored);
        // The stored form doesn't contain the PIN, and two hashes of the same PIN differ, so each
        // hash carries its own randomness.
        Assert.NotEqual(stored, PinHasher.Hash("0427"));
        Assert.True(PinHasher.Verify("0427", stored));
        Assert.False(PinHasher.Verify("0428", stored));
        // A malformed stored value makes Verify return false instead of throwing.
        Assert.False(PinHasher.Verify("0427", "not a stored pin"));

        var set = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.False(PinLock.IsExpired(set, set.AddDays(89)));
        // The PIN is still valid at 89 days and expires at exactly 90; the boundary day counts as
        // expired.
        Assert.True(PinLock.IsExpired(set, set.AddDays(90)));

        // No PIN with accounts on the device: a fresh sign-in first, unless it happened this launch.
        Assert.True(PinLock.MustSignInAgainToSetPin(hasPin: false, hasSavedAccounts: true, signedInThisLaunch: false));
        Assert.False(PinLock.MustSignInAgainToSetPin(hasPin: false, hasSavedAccounts: true, signedInThisLaunch: true));
        // Without saved accounts, or with a PIN already set, no fresh sign-in is required.
        Assert.False(PinLock.MustSignInAgainToSetPin(hasPin: false, hasSavedAccounts: false, signedInThisLaunch: false));
        Assert.False(PinLock.MustSignInAgainToSetPin(hasPin: true, hasSavedAccounts: true, signedInThisLaunch: false));
    }

    [Fact]
    public void Unlock_WaitsAfterAWrongTry_AndTheThirdWrongTrySignsOut()
    {
        var stored = PinHasher.Hash("0427");
        var now = DateTime.UtcNow;
        // The count the PIN file keeps, as PinSecurityManager.TryUnlock keeps it.
        int failures = 0;
        DateTime? last = null;
        // Feeds the current failure count and last-failure time into Evaluate. Only a Wrong result
        // bumps both values, so waits and sign-outs leave the count as it was.
        PinUnlockResult Try(string pin)
        {
            var result = PinLock.Evaluate(PinHasher.Verify(pin, stored), failures, last, now);
            if (result.Status == PinUnlockStatus.Wrong) { failures++; last = now; }
            return result;
        }

        var first = Try("1111");
        Assert.Equal(PinUnlockStatus.Wrong, first.Status);
        // After one failure, two of three tries remain.
        Assert.Contains("2 tries left", first.Message);

        // Within the wait even the right PIN is refused, and the refusal is not counted.
        now = now.AddSeconds(2);
        var waiting = Try("0427");
        Assert.Equal(PinUnlockStatus.Waiting, waiting.Status);
        // Three seconds remain of the wait that began at the first failure, two seconds earlier.
        Assert.Contains("wait 3 seconds", waiting.Message);
        Assert.Equal(1, failures);

        // Six seconds after the first failure the wait is over, and the second wrong PIN leaves
        // one try.
        now = now.AddSeconds(4);
        Assert.Contains("1 try left", Try("2222").Message);
        now = now.AddSeconds(6);
        // The third wrong PIN ends in a sign-out rather than another wait.
        Assert.Equal(PinUnlockStatus.MustSignOut, Try("3333").Status);

        // Two earlier failures don't block the right PIN once the last failure is a minute old;
        // Unlocked is a single shared instance.
        Assert.Same(PinUnlockResult.Unlocked, PinLock.Evaluate(PinHasher.Verify("0427", stored), 2, now.AddMinutes(-1), now));
    }

    // ---- access guard --------------------------------------------------------------------------

    [Fact]
    public async Task AccessGuard_ActiveAccountIsOk_AndTheOfflineLimitCountsFromTheLastCheck()
    {
        var guard = Guard(SignInUrl);
        // Without a subject, or with one that isn't a GUID, the guard answers Unknown.
        Assert.Equal(AccessCheckResult.Unknown, await guard.CheckAsync(null));
        Assert.Equal(AccessCheckResult.Unknown, await guard.CheckAsync("not-a-guid"));

        var sub = Guid.NewGuid().ToString();
        var before = DateTime.UtcNow;
        Assert.Equal(AccessCheckResult.Ok, await guard.CheckAsync(sub));
        // A successful check stores the subject on the guard.
        Assert.Equal(sub, guard.StoredSubject);

        // The 24-hour limit runs from the last successful check: 23 hours after it is still fine,
        // while 24 hours and a minute is too long.
        Assert.False(guard.IsOfflineTooLong(before.AddHours(23)));
        Assert.True(guard.IsOfflineTooLong(DateTime.UtcNow.AddHours(24).AddMinutes(1)));
        // Turning the clock back after that does not reopen the window.
        Assert.True(guard.IsOfflineTooLong(DateTime.UtcNow));
    }

    [Fact]
    public async Task AccessGuard_Unreachable_FirstStartOpensTheWindow_ButADeletedRecordIsNoFirstStart()
    {
        // Nothing listens on the discard port: the identity service can't be reached.
        var guard = Guard("http://127.0.0.1:9");
        // On a first start with the service unreachable, the device is not yet over the limit; the
        // offline window opens here.
        Assert.Equal(AccessCheckResult.Unreachable, await guard.CheckAsync(Guid.NewGuid().ToString()));
        Assert.False(guard.IsOfflineTooLong(DateTime.UtcNow));

        // Deleting the status folder leaves the second first-run marker behind.
        Directory.Delete(StatusFolder, recursive: true);
        // With the status folder gone, the guard still knows it ran before and reports the limit
        // as exceeded instead of opening a new window.
        Assert.True(guard.IsOfflineTooLong(DateTime.UtcNow));
    }

    [Fact]
    public async Task AccessRemoved_WipesWhatTheCodeLists_AndAPendingWipeIsFinishedAtTheNextStart()
    {
        // One secure-store failure is queued, so the first wipe can't finish and leaves a wipe
        // pending.
        var locations = new TempHomeLocations { SecureStoreFailuresLeft = 1 };
        // A folder missing from the home is no reason to list a path relative to the working directory.
        Assert.All(locations.Files.Concat(new CoreDataLocations().Directories), p => Assert.True(Path.IsPathRooted(p), p));
        // The home's standard folders, as on a user's machine.
        foreach (var standard in new[] { ".config", Path.Combine(".local", "share"), "Documents" })
            Directory.CreateDirectory(Path.Combine(TestSetup.Home, standard));
        var listed = locations.Directories.ToList();
        // The list includes the app's local folder and a protocol-log folder, both under
        // .local/share.
        Assert.Contains(Path.Combine(TestSetup.Home, ".local", "share", AlveNix.Core.AppData.AppBranding.LocalFolderName), listed);
        Assert.Contains(Path.Combine(TestSetup.Home, ".local", "share", "Logs", "Protocol"), listed);
        // Turning on sign-by-default writes the S/MIME settings file, which the wipe must later
        // remove.
        new SMimeService().SignByDefault = true;
        foreach (var dir in listed)
        {
            // Each listed folder gets a mail file, so the wipe has real content to delete.
            Directory.CreateDirectory(Path.Combine(dir, "mail"));
            File.WriteAllText(Path.Combine(dir, "mail", "inbox.db"), "company mail");
        }
        foreach (var file in locations.Files)
            File.WriteAllText(file, "cache");
        Assert.True(File.Exists(SMimeStore.DefaultPath()));
        // The company's reply templates, cached where the templates service keeps them.
        await StandIn.ResetAsync();
        await StandIn.PostAsync("/_test/reply-templates", new { name = "Company hello", subject = "Hi", body = "Hello from us." });
        await new ReplyTemplatesService(StandIn.Log, StandIn.Tokens).RefreshAsync();
        // The first service fetched the templates with tokens. A second service without tokens
        // still sees them, so they came from the local cache.
        Assert.NotEmpty(new ReplyTemplatesService(StandIn.Log).Templates);

        var sub = Guid.NewGuid().ToString();
        var guard = Guard(SignInUrl, locations);
        // The subject is remembered before the check, as on a device that signed in earlier.
        guard.RememberSubject(sub);
        Assert.Equal(AccessCheckResult.Ok, await guard.CheckAsync(sub));
        (await SignIn.PostAsJsonAsync($"/_test/identity/access-status/{sub}", new { removed = true })).EnsureSuccessStatusCode();
        try
        {
            // The sign-in service now reports this subject's access as removed.
            Assert.Equal(AccessCheckResult.Removed, await guard.CheckAsync(sub));
            // The secure store (the Keychain on the Mac) could not be cleared this time.
            await guard.WipeAsync("Email", "Linux", "test-host");

            // Every listed folder and file, the S/MIME settings and the cached templates are gone,
            // and the subject is cleared. The removed marker and the pending flag remain because
            // the secure store failed.
            Assert.All(listed, dir => Assert.False(Directory.Exists(dir), dir));
            Assert.All(locations.Files, file => Assert.False(File.Exists(file), file));
            Assert.False(File.Exists(SMimeStore.DefaultPath()));
            Assert.Empty(new ReplyTemplatesService(StandIn.Log).Templates);
            Assert.True(guard.RemovedMarkerPresent);
            Assert.True(guard.WipePending);
            Assert.Null(guard.StoredSubject);

            // The next start finds the pending wipe and finishes it.
            var nextStart = Guard(SignInUrl, locations);
            Assert.True(nextStart.WipePending);
            await nextStart.WipeAsync("Email", "Linux", "test-host");
            Assert.False(nextStart.WipePending);
            // Two clears in total: the one that failed in the first wipe and the one that
            // succeeded now.
            Assert.Equal(2, locations.SecureStoreClears);
            nextStart.ClearRemovedMarker();
            Assert.False(nextStart.RemovedMarkerPresent);

            // The first wipe knew the subject and reported an incomplete erase.
            var status = (await SignIn.GetFromJsonAsync<JsonNode>($"/_test/identity/access-status/{sub}"))!;
            // Exactly one wipe report reached the service, marked incomplete and tagged with the
            // host name passed to WipeAsync.
            var report = Assert.Single(status["wipes"]!.AsArray())!;
            Assert.False(report["complete"]!.GetValue<bool>());
            Assert.Equal("test-host", report["device"]!.GetValue<string>());
        }
        finally
        {
            // Gives the subject its access back and resets the portal, so later tests start clean.
            await SignIn.PostAsJsonAsync($"/_test/identity/access-status/{sub}", new { removed = false });
            await StandIn.ResetAsync();
        }
    }

    // ---- sign in again ---------------------------------------------------------------------------

    [Fact]
    public async Task SignInAgain_After401_SameUserRestoresSendAndAi_AnotherUserIsRefusedAndItsTokensDropped()
    {
        await StandIn.ResetAsync();
        // The portal grants full access, and any test user bound on the sign-in service is removed
        // first.
        await StandIn.PostAsync("/_test/access-level", new { level = "Full" });
        (await SignIn.DeleteAsync("/_test/identity/user")).EnsureSuccessStatusCode();
        // Access tokens short-lived, so every call needs a refresh first.
        (await SignIn.PostAsJsonAsync("/_test/identity/settings", new { accessTokenLifetimeSeconds = 20 })).EnsureSuccessStatusCode();

        // Tokens are kept in memory, so the test can check that they are dropped.
        var tokens = new StandIn.MemoryTokenStore();
        var auth = StandIn.TelnotorSignIn(tokens);
        var identity = new IdentitySession();
        // The re-check calls the portal with tokens from the same sign-in client and keeps its
        // result in an AccessStateStore.
        var recheck = new AccessRecheckService(new PortalApiService(StandIn.Log, new StandIn.AuthTokens(auth)), identity, StandIn.Log, new AccessStateStore());
        var vm = new SignInAgainViewModel(auth, tokens, identity, recheck, StandIn.Log);
        try
        {
            var first = await auth.LoginAsync();
            Assert.False(first.IsError, first.Error);
            // A first normal sign-in binds the session to this user, and the re-check turns
            // sending on.
            identity.SetFromClaims(first.User.Claims);
            await recheck.RecheckNowAsync();
            Assert.True(identity.CanSendMail);

            await LoseSignInAsync(recheck, identity);
            await RunAsync(vm);
            // Signing in again as the same user clears the lost flag and restores sending and AI.
            Assert.Null(vm.ErrorMessage);
            Assert.False(identity.SignInLost);
            Assert.True(identity.CanSendMail);
            Assert.True(identity.IsAiEnabled);

            // Kept to prove that the session stays bound to the first user after the refused
            // attempt.
            var boundUser = identity.UserId;
            (await SignIn.PostAsJsonAsync("/_test/identity/user", new { subject = Guid.NewGuid().ToString(), email = "someone.else@alvenix.test" })).EnsureSuccessStatusCode();
            await LoseSignInAsync(recheck, identity);
            await RunAsync(vm);
            Assert.StartsWith("That was a different account.", vm.ErrorMessage);
            // The other user's sign-in is refused, and its new tokens are deleted rather than
            // kept.
            Assert.Null(await tokens.LoadAsync());
            Assert.Equal(boundUser, identity.UserId);
            // The session stays lost and cannot send until the bound user signs in again.
            Assert.True(identity.SignInLost);
            Assert.False(identity.CanSendMail);
        }
        finally
        {
            // Removes the second test user and restores the default token lifetime.
            await SignIn.DeleteAsync("/_test/identity/user");
            await SignIn.PostAsJsonAsync("/_test/identity/settings", new { accessTokenLifetimeSeconds = (int?)null });
        }
    }

    // ---- QR transfer ---------------------------------------------------------------------------

    [Fact]
    public async Task QrTransfer_PortalUnreachable_OfflineQrOpensWithItsCode_ForTwoMinutesOnly()
    {
        // The servers and ports travel inside the QR, so the receiving side can rebuild the
        // account.
        var account = new EmailAccount
        {
            EmailAddress = "tester@alvenix.test", Password = "app-password-1",
            ImapServer = "127.0.0.1", ImapPort = 1143, SmtpServer = "127.0.0.1", SmtpPort = 1025,
        };
        // ForTests points the service at an address where nothing answers, so the portal path
        // fails.
        var service = AccountTransferService.ForTests(StandIn.Log, new HttpClientHandler(), "http://127.0.0.1:9");
        using var vm = new AccountTransferViewModel(service, StandIn.Ui);
        await vm.StartAsync(account);
        Assert.True(vm.PortalUnavailable);
        // With the portal unreachable, no QR is shown until the user picks offline.
        Assert.Empty(vm.QrText);

        await ((AsyncRelayCommand)vm.UseOfflineCommand).ExecuteAsync(null);
        Assert.True(vm.IsOffline);
        Assert.StartsWith(AccountTransferService.QrScheme, vm.QrText);
        // The password can't be read from the QR text; it comes back only together with the code.
        Assert.DoesNotContain("app-password-1", vm.QrText);
        // The status line shows the code as two groups of four characters, drawn from A–Z and 2–9.
        var code = Regex.Match(vm.StatusText, @"\b[A-Z2-9]{4}-[A-Z2-9]{4}\b").Value;
        Assert.NotEmpty(code);

        var opened = AccountTransferService.OpenOfflineQr(vm.QrText, code);
        Assert.NotNull(opened);
        Assert.Equal("tester@alvenix.test", opened!.Email);
        Assert.Equal("app-password-1", opened.Password);
        Assert.Equal(1143, opened.ImapPort);

        // Any other code fails to open the QR; the ternary makes sure the wrong code differs from
        // the real one.
        Assert.Null(AccountTransferService.OpenOfflineQr(vm.QrText, code == "AAAA-AAAA" ? "BBBB-BBBB" : "AAAA-AAAA"));
        // A time past OfflineLifetime plus five seconds is refused even with the right code.
        Assert.Null(AccountTransferService.OpenOfflineQr(vm.QrText, code, DateTimeOffset.UtcNow + AccountTransferService.OfflineLifetime + TimeSpan.FromSeconds(5)));

        await vm.StopAsync();
        // Stopping clears the QR.
        Assert.Empty(vm.QrText);
    }

    [Fact]
    public async Task QrTransfer_SwitchingToTheOfflineCode_RevokesThePortalTransferThatWasShowing()
    {
        await StandIn.ResetAsync();
        var account = new EmailAccount { EmailAddress = "tester@alvenix.test", Password = "app-password-1", ImapServer = "127.0.0.1", ImapPort = 1143 };
        // This service reaches the portal, so StartAsync creates a portal transfer.
        using var vm = new AccountTransferViewModel(new AccountTransferService(StandIn.Log, StandIn.Tokens), StandIn.Ui);
        await vm.StartAsync(account);
        // The portal code is read from the code= query parameter in the QR text.
        var code = Regex.Match(vm.QrText, "code=([^&]+)").Groups[1].Value;
        Assert.NotEmpty(code);

        await ((AsyncRelayCommand)vm.UseOfflineCommand).ExecuteAsync(null);
        Assert.True(vm.IsOffline);
        // What the phone would call with the scanned portal code: the transfer is gone.
        using var redeem = await new HttpClient().PostAsync($"{StandIn.BaseUrl}/portal/api/v1/account-transfers/{code}/redeem", null);
        // NotFound shows that switching to offline revoked the portal transfer.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, redeem.StatusCode);
        await vm.StopAsync();
    }

    // ---- S/MIME ------------------------------------------------------------------------------------

    [Fact]
    public async Task SecureMail_ImportOwnAndContactCertificates_SignAndEncryptInCompose_OpenIt_ThenRemove()
    {
        // Certificates and settings live in a JSON file inside this test's folder.
        var store = new SMimeStore(Path.Combine(_folder, "smime.json"));
        var service = new SMimeService(store);
        var picker = new Picker();
        var vm = new SecureMailViewModel(service, picker);

        picker.Next = Certificate("me@alvenix.test", "Me", "mine.pfx", "pfx-pass");
        await ((AsyncRelayCommand)vm.ChooseFileCommand).ExecuteAsync(null);
        Assert.Equal("mine.pfx", vm.FileName);
        vm.Password = "wrong";
        vm.ImportCommand.Execute(null);
        // A wrong .pfx password sets an error and imports nothing.
        Assert.True(vm.HasError);
        Assert.False(vm.HasPersonal);

        vm.Password = "pfx-pass";
        vm.ImportCommand.Execute(null);
        Assert.False(vm.HasError, vm.Error);
        Assert.Equal("me@alvenix.test", Assert.Single(vm.Personal).Email);
        // Importing the first personal certificate turns sign-by-default on.
        Assert.True(vm.SignByDefault);

        // The sign-by-default switch is kept for the next time the page opens.
        vm.SignByDefault = false;
        // A fresh view model over the same store reads back the saved false.
        Assert.False(new SecureMailViewModel(new SMimeService(store), picker).SignByDefault);

        // With no password the file is a .cer without a private key, imported here as a contact
        // certificate.
        picker.Next = Certificate("asha@alvenix.test", "Asha Rao", "asha.cer", null);
        await ((AsyncRelayCommand)vm.ImportContactCommand).ExecuteAsync(null);
        Assert.False(vm.HasError, vm.Error);
        Assert.Equal("asha@alvenix.test", Assert.Single(vm.Contacts).Email);

        // Compose with Sign and Encrypt on, as SmtpService builds the message it sends.
        var me = new EmailAccount { EmailAddress = "me@alvenix.test" };
        var sent = new SmtpService(smime: service).BuildMessage(me, "asha@alvenix.test", "", "", "Site plan",
            "<p>The crane arrives Tuesday.</p>", Array.Empty<string>(), isEncrypted: true, isSigned: true);
        // With both flags set, the outer body is enveloped (encrypted) data.
        Assert.Equal(SecureMimeType.EnvelopedData, Assert.IsType<ApplicationPkcs7Mime>(sent.Body).SecureMimeType);
        // Round-tripping through bytes means the check sees only what would be sent, so the body
        // text can't be found in it.
        var copy = Reload(sent);
        Assert.DoesNotContain("crane", copy.ToString());

        // Opening decrypts with the personal key. SMimeMarker reads the status line, which names
        // the encryption, the signer and the self-signed state, and raises a warning.
        var (html, _, _) = service.OpenForDisplay(copy);
        Assert.Contains("The crane arrives Tuesday.", html);
        var (text, warning) = SMimeMarker.Read(html)!.Value;
        Assert.Contains("🔒 Encrypted", text);
        Assert.Contains("Signed by", text);
        Assert.Contains("self-signed", text);
        Assert.True(warning);

        // After the personal certificate is removed, the same message stays closed, and the marker
        // says why.
        vm.RemoveCommand.Execute(vm.Personal[0]);
        Assert.False(vm.HasPersonal);
        Assert.False(service.HasPersonal("me@alvenix.test"));
        var (closed, _, _) = service.OpenForDisplay(Reload(sent));
        Assert.DoesNotContain("crane", closed);
        Assert.Contains("this device has no certificate that can open it", SMimeMarker.Read(closed)!.Value.Text);
    }

    // ---- helpers ----------------------------------------------------------------------------------

    private string StatusFolder => Path.Combine(_folder, "status");

    /// <summary>
    /// Every guard in this class shares the instance's status folder, so a later guard sees what an
    /// earlier one wrote.
    /// </summary>
    private AccessGuard Guard(string authority, IDeviceDataLocations? locations = null) =>
        new(locations ?? new TempHomeLocations(), statusFolder: StatusFolder, identityAuthority: authority);

    /// <summary>
    /// The user's sign-in revoked on the sign-in service: the next re-check's refresh is refused, the call
    /// goes without a token, the portal answers 401, and the sign-in is lost, mail read-only.
    /// </summary>
    private static async Task LoseSignInAsync(AccessRecheckService recheck, IdentitySession identity)
    {
        (await SignIn.PostAsync($"/_test/identity/revoke-refresh-tokens?sub={identity.UserId}", null)).EnsureSuccessStatusCode();
        await recheck.RecheckNowAsync();
        Assert.True(identity.SignInLost);
        Assert.True(identity.IsReadOnly);
        Assert.False(identity.IsAiEnabled);
    }

    /// <summary>Clicks "Sign in again" and waits until the browser sign-in and the re-check are done.</summary>
    private static async Task RunAsync(SignInAgainViewModel vm)
    {
        // Polls every 100 ms for up to 600 rounds, about a minute, then requires the command to
        // have finished.
        vm.SignInCommand.Execute(null);
        for (var i = 0; i < 600 && vm.IsBusy; i++)
            await Task.Delay(100);
        Assert.False(vm.IsBusy);
    }

    /// <summary>A self-signed S/MIME certificate for <paramref name="email"/>: a .pfx with its key, or (no password) a .cer.</summary>
    private string Certificate(string email, string name, string fileName, string? password)
    {
        // Builds a 2048-bit RSA key and a SHA-256 request whose subject holds both the name and
        // the address.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}, E={email}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        // The address also goes into the subject alternative name.
        san.AddEmailAddress(email);
        request.CertificateExtensions.Add(san.Build());
        // The key may sign and encipher keys, so one certificate serves both signing and
        // encryption.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.KeyEncipherment, critical: true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.4") }, critical: false));
        // Valid from a day earlier until a year ahead.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var file = Path.Combine(_folder, fileName);
        // Without a password only the public certificate is written; with one, a .pfx that
        // includes the private key.
        File.WriteAllBytes(file, password is null
            ? certificate.Export(X509ContentType.Cert)
            : certificate.Export(X509ContentType.Pfx, password));
        return file;
    }

    private static MimeMessage Reload(MimeMessage message)
    {
        using var raw = new MemoryStream();
        message.WriteTo(raw);
        raw.Position = 0;
        return MimeMessage.Load(raw);
    }

    /// <summary>
    /// The app's own data list (CoreDataLocations), kept to this run's temporary home; its secure
    /// store (the Keychain on the Mac) can be made to fail.
    /// </summary>
    private sealed class TempHomeLocations : CoreDataLocations
    {
        /// <summary>
        /// How many upcoming ClearSecureStoreAsync calls should throw.
        /// </summary>
        public int SecureStoreFailuresLeft { get; set; }
        /// <summary>
        /// Counts every clear attempt, failed ones included.
        /// </summary>
        public int SecureStoreClears { get; private set; }

        /// <summary>
        /// Keeps only paths that lie under the test home, with duplicates removed.
        /// </summary>
        public override IEnumerable<string> Directories =>
            base.Directories.Where(d => Path.GetFullPath(d).StartsWith(TestSetup.Home + Path.DirectorySeparatorChar)).Distinct();

        public override Task ClearSecureStoreAsync()
        {
            SecureStoreClears++;
            // The post-decrement makes the first SecureStoreFailuresLeft calls throw and later
            // ones succeed.
            if (SecureStoreFailuresLeft-- > 0) throw new IOException("The Keychain is locked.");
            return Task.CompletedTask;
        }
    }

    /// <summary>The file chooser: answers with the file the test put up.</summary>
    private sealed class Picker : IFileService
    {
        public string? Next { get; set; }
        public string? PickFile() => Next;
        public Task<string?> PickFileAsync() => Task.FromResult(Next);
        /// <summary>
        /// The save methods return null without writing anything.
        /// </summary>
        public Task<string?> SaveBytesAsync(string suggestedFileName, byte[] bytes, string? mimeType = null) => Task.FromResult<string?>(null);
        public Task<string?> SaveFileAsync(string suggestedFileName, string sourcePath, string? mimeType = null) => Task.FromResult<string?>(null);
    }
}
