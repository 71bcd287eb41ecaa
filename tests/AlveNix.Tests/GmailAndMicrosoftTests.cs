/*
 * Runs Microsoft 365 and Gmail accounts end to end against the sign-in server at SignInUrl and the
 * local mail server. Each test builds its own AccountManagerService over a fresh folder, so
 * accounts.json and mail.db never carry over between tests, and it can read the saved file back
 * through a second manager. The constructor swaps in a new AES-GCM protector and Google settings,
 * and Dispose restores the protector settings it replaced. Server-side state (sign-in refusals,
 * revoked tokens, Gmail mailboxes and vacation settings) is set and inspected through the server's
 * /_test endpoints with the shared HttpClient.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using AlveNix.Core.Auth;
using AlveNix.Core.enums;
using AlveNix.Core.Factories;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.OutOfOffice;
using AlveNix.Core.Security;
using AlveNix.Core.Services;
using AlveNix.Core.Services.Gmail;
using AlveNix.Core.ViewModels;
using Microsoft.Extensions.Configuration;
using MimeKit;
using Telnotor.Identity.Client.Wpf;
using Xunit;

namespace AlveNix.Tests;

/// <summary>
/// Microsoft 365 and Gmail accounts, and Gmail's automatic reply, against the
/// sign-in stand-in (stubs/SignInServer: Microsoft sign-in, Google's token server, the Gmail API) and
/// this machine's mail server (stubs/mailserver), both started before the tests: one test for each,
/// then token refresh and the refusals the code checks.
/// </summary>
public class GmailAndMicrosoftTests : IDisposable
{
    /// <summary>
    /// Static, so the environment is read once per process; without SIGNIN_URL the tests expect the
    /// server on this machine.
    /// </summary>
    private static readonly string SignInUrl = Environment.GetEnvironmentVariable("SIGNIN_URL") ?? "http://127.0.0.1:5090";
    /// <summary>
    /// A non-numeric IMAP_PORT or SMTP_PORT makes int.Parse throw while the class's statics are set
    /// up, failing every test here.
    /// </summary>
    private static readonly int ImapPort = int.Parse(Environment.GetEnvironmentVariable("IMAP_PORT") ?? "1143");
    private static readonly int SmtpPort = int.Parse(Environment.GetEnvironmentVariable("SMTP_PORT") ?? "1587");
    private const string MailUser = "tester@alvenix.test";
    /// <summary>
    /// Shared by all tests; the relative /_test and sign-in paths resolve against SignInUrl.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = new Uri(SignInUrl) };
    private static readonly ILoggerService Log = new AppLogger("AlveNix.Tests");

    /// <summary>
    /// Captured by field initializers before the constructor replaces them; xUnit builds one
    /// instance per test and disposes it afterwards, so each test restores what it found.
    /// </summary>
    private readonly ICredentialProtector? _savedProtector = SecureCredentialHelper.Protector;
    private readonly bool _savedRequire = SecureCredentialHelper.RequireProtector;
    /// <summary>
    /// A new Guid per instance keeps each test's account file and LiteDB database apart under the
    /// shared test home.
    /// </summary>
    private readonly string _folder = Path.Combine(TestSetup.Home, "accounts-" + Guid.NewGuid().ToString("N"));

    public GmailAndMicrosoftTests()
    {
        // As the app sets it at start: secrets are kept under an AES-GCM key, never as base64.
        SecureCredentialHelper.Protector = new AesGcmCredentialProtector(RandomNumberGenerator.GetBytes(32));
        // From here on, storing a secret without a protector throws, so a save that skipped
        // encryption would fail the test.
        SecureCredentialHelper.RequireProtector = true;
        // The "Google" section of appsettings.json, pointing at the stand-in.
        GmailAuthService.Configure(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Google:ClientId"] = "alvenix-desktop.apps.googleusercontent.com",
            ["Google:TokenServerUrl"] = SignInUrl + "/google/token",
            ["Google:GmailApiUrl"] = SignInUrl + "/",
        }).Build());
    }

    public void Dispose()
    {
        SecureCredentialHelper.Protector = _savedProtector;
        SecureCredentialHelper.RequireProtector = _savedRequire;
    }

    [Fact]
    public async Task Gmail_AccountWithRefreshToken_ListsReadsSendsLabelsAndKeepsUids()
    {
        // A fresh Gmail address per test means no other test's messages or labels appear in the
        // mailbox.
        var (email, token) = await GoogleAccountAsync();
        await DeliverAsync(email, "Site visit on Monday", "The scaffolding goes up at eight.");
        var accounts = Accounts(gmail: new GmailAuthService(Log));
        var account = new EmailAccount { EmailAddress = email, AccountType = EmailAccountType.Gmail, GmailRefreshToken = token };
        Assert.True(accounts.AddAccount(account));
        // The account type decides the service: a Gmail account is served through the Gmail API,
        // not IMAP.
        var gmail = Assert.IsType<GmailEmailService>(accounts.GetServiceForAccount(account.Id));
        await gmail.ConnectAsync();

        // Single with a predicate demands exactly one matching message, so a duplicate delivery
        // would also fail.
        var visit = Assert.Single(await gmail.GetEmails("INBOX", 10), m => m.Subject == "Site visit on Monday");
        Assert.Contains("scaffolding goes up at eight", (await gmail.GetEmailBodyAsync("INBOX", visit.Uid)).Body);

        await gmail.CreateFolderAsync("Projects/Roof");
        await gmail.MoveMessageAsync(visit.Uid, "INBOX", "Projects/Roof");
        var folders = await gmail.GetFoldersAsync();
        // A folder path containing a slash is reported as a nested folder, with its last segment
        // as Name and the rest as ParentPath.
        Assert.Contains(folders, f => f is { Path: "Projects/Roof", Name: "Roof", ParentPath: "Projects" });
        Assert.Contains(folders, f => f.Path == "Sent");
        // Kept so its Uid can be compared after the accounts are reloaded from disk.
        var filed = Assert.Single(await gmail.GetEmails("Projects/Roof", 10));

        var quote = new MimeMessage { Subject = "Quote for the roof", Body = new TextPart("plain") { Text = "Attached is the quote." } };
        quote.From.Add(MailboxAddress.Parse(email));
        quote.To.Add(MailboxAddress.Parse("customer@example.com"));
        await gmail.SendMessageAsync(quote);
        // The sent message is checked twice: on the server, carrying the SENT label, and through
        // the service's Sent folder.
        var kept = (await GetAsync($"/_test/gmail/{email}/messages")).AsArray();
        Assert.Contains(kept, m => m!["subject"]!.GetValue<string>() == "Quote for the roof"
                                   && m["labelIds"]!.AsArray().Any(l => l!.GetValue<string>() == "SENT"));
        Assert.Contains(await gmail.GetEmails("Sent", 10), m => m.Subject == "Quote for the roof");

        // Saved with the refresh token encrypted; read back from disk, the same message keeps its number.
        var file = await File.ReadAllTextAsync(Path.Combine(_folder, "accounts", "accounts.json"));
        // The saved file must not contain the plain token, only the protector's prefixed
        // ciphertext.
        Assert.DoesNotContain(token, file);
        Assert.Contains("\"EncryptedGmailRefreshToken\": \"" + AesGcmCredentialProtector.Prefix, file);
        // A second manager reading the same folder must decrypt the token and give the filed
        // message the same Uid as the first.
        var reopened = Accounts(gmail: new GmailAuthService(Log));
        await reopened.LoadAccountsAsync();
        Assert.Equal(token, Assert.Single(reopened.Accounts).GmailRefreshToken);
        var again = Assert.IsType<GmailEmailService>(reopened.GetServiceForAccount(account.Id));
        Assert.Equal(filed.Uid, Assert.Single(await again.GetEmails("Projects/Roof", 10)).Uid);
    }

    [Fact]
    public async Task GmailVacation_IsSetOnGmailAndTurnedOff()
    {
        var (email, token) = await GoogleAccountAsync();
        var account = new EmailAccount { EmailAddress = email, AccountType = EmailAccountType.Gmail, GmailRefreshToken = token };
        var vacation = new GmailVacationService(new GmailAuthService(Log), Log);
        var from = new DateTimeOffset(2030, 7, 1, 0, 0, 0, TimeSpan.Zero);

        // ApplyAsync returns null on success and an error text otherwise; companyOnly shows up on
        // the server as restrictToDomain.
        Assert.Null(await vacation.ApplyAsync(account, true, from, from.AddDays(14), "Back on 15 July.", companyOnly: true));
        var on = await GetAsync($"/_test/gmail/{email}/vacation");
        Assert.True(on["enableAutoReply"]!.GetValue<bool>());
        Assert.Equal("Back on 15 July.", on["responseBodyPlainText"]!.GetValue<string>());
        Assert.True(on["restrictToDomain"]!.GetValue<bool>());
        // The start is sent as Unix milliseconds in a string.
        Assert.Equal(from.ToUnixTimeMilliseconds().ToString(), on["startTime"]!.GetValue<string>());

        // Turning the reply off needs no dates or text.
        Assert.Null(await vacation.ApplyAsync(account, false, null, null, "", companyOnly: false));
        Assert.False((await GetAsync($"/_test/gmail/{email}/vacation"))["enableAutoReply"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Microsoft_SignIn_SavesAccountWithEncryptedTokenAndConfiguredServers_ImapLogsInWithXoauth2()
    {
        var (microsoft, accounts) = MicrosoftSignIn();
        // One object serves as both dialog and dispatcher service, so errors are collected in
        // order and UI work runs inline.
        var ui = new Ui();
        var settings = new SettingsViewModel(accounts, new ImapClientFactory(), ui, ui, Log, new IdentitySession(),
            new PortalApiService(Log), microsoftAuth: microsoft) { NewEmail = MailUser };

        // Runs the browser sign-in for NewEmail; failures are reported through ShowError rather
        // than thrown.
        await settings.AddOutlookAccount();

        Assert.Empty(ui.Errors);
        var account = Assert.Single(accounts.Accounts);
        Assert.Equal(EmailAccountType.Office365, account.AccountType);
        // The servers and ports come from the MicrosoftMailAuth constructor, not from anything
        // typed in settings.
        Assert.Equal(("127.0.0.1", ImapPort, "127.0.0.1", SmtpPort), (account.ImapServer, account.ImapPort, account.SmtpServer, account.SmtpPort));
        var file = await File.ReadAllTextAsync(Path.Combine(_folder, "accounts", "accounts.json"));
        Assert.DoesNotContain(account.MicrosoftRefreshToken, file);
        Assert.StartsWith(AesGcmCredentialProtector.Prefix, account.EncryptedMicrosoftRefreshToken);
        // The encrypted field must decrypt back to the same refresh token the account holds in
        // memory.
        Assert.Equal(account.MicrosoftRefreshToken, SecureCredentialHelper.DecryptPassword(account.EncryptedMicrosoftRefreshToken));

        // The configured servers are this machine's mail server, which accepts the stand-in's tokens.
        // (SMTP is left out: dovecot's submission-login refuses an AUTH line over 1 KiB, and the
        // stand-in's XOAUTH2 answer is longer.)
        var imap = accounts.GetServiceForAccount(account.Id)!;
        await imap.ConnectAsync();
        Assert.Contains(await imap.GetFoldersAsync(), f => f.Path == "INBOX");
    }

    [Fact]
    public async Task Microsoft_TokenRefresh_SavesTheRotatedToken_RevokedAsksToSignInAgain()
    {
        var (microsoft, accounts) = MicrosoftSignIn();
        const string email = "refresh.user@alvenix.test";
        // The result is a tuple whose last item is an error text, null on success; the two middle
        // items are not needed here.
        var (refreshToken, _, _, error) = await microsoft.SignInAsync(email);
        Assert.Null(error);
        var account = new EmailAccount { EmailAddress = email, AccountType = EmailAccountType.Office365, MicrosoftRefreshToken = refreshToken! };
        Assert.True(accounts.AddAccount(account));

        // Forget runs before each token request so it is answered from the refresh token; the next
        // assertion shows the token was rotated.
        microsoft.Forget(email);
        Assert.False(string.IsNullOrEmpty(await microsoft.GetAccessTokenAsync(account)));
        // The rotated refresh token is written onto the same EmailAccount instance.
        Assert.NotEqual(refreshToken, account.MicrosoftRefreshToken);
        // Reloading proves the rotated token was also saved, not only kept in memory.
        var reopened = Accounts();
        await reopened.LoadAccountsAsync();
        Assert.Equal(account.MicrosoftRefreshToken, Assert.Single(reopened.Accounts).MicrosoftRefreshToken);

        await PostAsync($"/_test/microsoft/revoke-refresh-tokens?email={email}", new { });
        microsoft.Forget(email);
        // Once the server has revoked the refresh token, the request throws
        // MailSignInRequiredException instead of returning an empty token.
        await Assert.ThrowsAsync<MailSignInRequiredException>(() => microsoft.GetAccessTokenAsync(account));
    }

    [Fact]
    public async Task Microsoft_DeniedOrWithoutOfflineAccess_SavesNoAccount()
    {
        var (microsoft, accounts) = MicrosoftSignIn();
        var ui = new Ui();
        var settings = new SettingsViewModel(accounts, new ImapClientFactory(), ui, ui, Log, new IdentitySession(),
            new PortalApiService(Log), microsoftAuth: microsoft);
        try
        {
            // The server's refusal settings outlive the test, so the finally block turns both off
            // even if a sign-in throws.
            await PostAsync("/_test/microsoft/settings", new { denySignIn = true });
            settings.NewEmail = "denied.user@alvenix.test";
            await settings.AddOutlookAccount();
            await PostAsync("/_test/microsoft/settings", new { denySignIn = false, refuseOfflineAccess = true });
            settings.NewEmail = "online.only@alvenix.test";
            await settings.AddOutlookAccount();
        }
        finally
        {
            await PostAsync("/_test/microsoft/settings", new { denySignIn = false, refuseOfflineAccess = false });
        }

        Assert.Empty(accounts.Accounts);
        // Errors arrive in attempt order: the denied sign-in first, then the one without offline
        // access.
        Assert.Equal(2, ui.Errors.Count);
        Assert.Equal("Sign-in was cancelled.", ui.Errors[0]);
        Assert.Contains("allow offline access", ui.Errors[1]);
    }

    [Fact]
    public async Task Gmail_RevokedRefreshToken_AsksToSignInAgain()
    {
        var (email, token) = await GoogleAccountAsync();
        await PostAsync("/_test/google/revoke", new { refreshToken = token });
        // Built without an account manager; SetCredentials is all ConnectAsync needs.
        var gmail = new GmailEmailService(new GmailAuthService(Log), Log);
        gmail.SetCredentials(new EmailAccount { EmailAddress = email, AccountType = EmailAccountType.Gmail, GmailRefreshToken = token });

        await Assert.ThrowsAsync<MailSignInRequiredException>(() => gmail.ConnectAsync());
        // A refused connect must leave the service marked as not connected.
        Assert.False(gmail.IsConnected);
    }

    [Fact]
    public async Task GmailVacation_WithoutTheSettingsPermission_AsksToAddTheAccountAgain()
    {
        // A token granted only this scope, without the settings permission the app normally asks
        // for.
        var (email, token) = await GoogleAccountAsync(scope: "https://mail.google.com/");
        var account = new EmailAccount { EmailAddress = email, AccountType = EmailAccountType.Gmail, GmailRefreshToken = token };

        var error = await new GmailVacationService(new GmailAuthService(Log), Log)
            .ApplyAsync(account, true, null, null, "Away this week.", companyOnly: false);

        // The missing permission comes back as a message to the user, and the server's auto-reply
        // is left off.
        Assert.Contains("Remove this account and add it again", error);
        Assert.False((await GetAsync($"/_test/gmail/{email}/vacation"))["enableAutoReply"]!.GetValue<bool>());
    }

    // ---- set-up ----------------------------------------------------------------------------------

    /// <summary>The account manager as the app builds it, keeping its accounts in this test's folder.</summary>
    private AccountManagerService Accounts(GmailAuthService? gmail = null, IMailOAuthTokenSource? oauth = null) =>
        new(new ImapClientFactory(), Log, new LiteDbDataStore(Log, null, Path.Combine(_folder, "mail.db")), gmail, _folder, oauth);

    /// <summary>
    /// "Sign in with Microsoft" as the desktop app sets it up: the system browser on a loopback
    /// redirect (the browser stand-in, stubs/browser, first on PATH), the authority and the mail servers from settings.
    /// </summary>
    private (MicrosoftMailAuth, AccountManagerService) MicrosoftSignIn([CallerFilePath] string thisFile = "")
    {
        // CallerFilePath fills in this source file's path when compiled, so the browser script is
        // found two folders above it regardless of the working directory.
        var browserStandIn = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile)!, "..", "..", "stubs", "browser"));
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Prepended only when not already first, so repeated tests do not keep lengthening PATH.
        if (!path.StartsWith(browserStandIn + ":")) Environment.SetEnvironmentVariable("PATH", browserStandIn + ":" + path);

        // The browser's own RedirectUri is passed on, so the sign-in answer comes back to the
        // loopback listener it opened.
        var browser = new LoopbackSystemBrowser("AlveNix");
        var microsoft = new MicrosoftMailAuth(Log, browser, browser.RedirectUri, "alvenix-desktop-mail",
            SignInUrl + "/microsoft/common/v2.0", "127.0.0.1", ImapPort, "127.0.0.1", SmtpPort);
        // The manager gets the Microsoft sign-in as its OAuth token source for Office 365
        // accounts.
        return (microsoft, Accounts(oauth: microsoft));
    }

    /// <summary>A new Gmail address at the stand-in holding a refresh token (with the app's scopes unless given).</summary>
    private static async Task<(string Email, string RefreshToken)> GoogleAccountAsync(string? scope = null)
    {
        // A Guid in the address keeps each call's account distinct on the server.
        var email = $"user-{Guid.NewGuid():N}@gmail.test";
        var answer = await PostAsync("/_test/google/accounts", new { email, scope });
        return (email, answer["refreshToken"]!.GetValue<string>());
    }

    /// <summary>Puts a message into a Gmail inbox as delivered mail.</summary>
    private static async Task DeliverAsync(string email, string subject, string text)
    {
        var message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = text } };
        message.From.Add(MailboxAddress.Parse("site.manager@example.com"));
        message.To.Add(MailboxAddress.Parse(email));
        using var raw = new MemoryStream();
        // The message is written out as raw MIME bytes, the form the inbox endpoint takes.
        await message.WriteToAsync(raw);
        (await Http.PostAsync($"/_test/gmail/{email}/messages", new ByteArrayContent(raw.ToArray()))).EnsureSuccessStatusCode();
    }

    private static async Task<JsonNode> PostAsync(string path, object body)
    {
        // The anonymous object is serialized as JSON; a non-success status throws before the body
        // is read.
        using var response = await Http.PostAsJsonAsync(path, body);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonNode>())!;
    }

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status, so a missing mailbox fails the test here.
    /// </summary>
    private static async Task<JsonNode> GetAsync(string path) => (await Http.GetFromJsonAsync<JsonNode>(path))!;

    /// <summary>Settings' dialogs and UI thread: errors are noted, questions are not expected.</summary>
    private sealed class Ui : IDialogService, IDispatcherService
    {
        /// <summary>
        /// Kept in the order shown, which the denial test checks.
        /// </summary>
        public List<string> Errors { get; } = new();
        public void ShowError(string title, string error) => Errors.Add(error);
        public void ShowMessage(string title, string message) { }
        /// <summary>
        /// Any question throws with its own text, so an unexpected prompt fails the test and names
        /// itself.
        /// </summary>
        public bool AskQuestion(string title, string question) => throw new InvalidOperationException(question);
        public Task<bool> AskQuestionAsync(string title, string message) => throw new InvalidOperationException(message);
        public Task<string?> GetInputAsync(string title, string prompt, string defaultValue = "") => throw new InvalidOperationException(prompt);
        public Task<DateTime?> PickDateTimeAsync(string title, DateTime defaultTime) => throw new InvalidOperationException(title);
        public void ShowSignatureEditor() { }
        public string? ShowSaveFileDialog(string defaultFileName) => null;
        public Task<List<string>?> PickAttachmentFilesAsync() => Task.FromResult<List<string>?>(null);
        /// <summary>
        /// Work meant for the UI thread runs at once on the calling thread, so view-model updates
        /// finish before the awaited call returns.
        /// </summary>
        public void Invoke(Action action) => action();
        public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
        public void ShowEmojiPicker() { }
        public void RefreshUI() { }
        public void EnableCollectionSynchronization(System.Collections.IEnumerable collection, object lockObject) { }
    }
}
