using AlveNix.Core.AppData;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Records;
using AlveNix.Core.Rules;
using AlveNix.Core.Security;
using AlveNix.Core.Services;
using AlveNix.Core.Support;
using AlveNix.Core.ViewModels;
using AlveNix.Desktop.Services;
using AlveNix.Desktop.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SyvaNix.ViewModels;
using Xunit;
using static AlveNix.Desktop.Tests.TestApp;

namespace AlveNix.Desktop.Tests;

/// <summary>
/// Each view and window of the desktop program, opened the way the program opens it (the view models
/// come from DesktopServices' container, the windows from MainWindow, HostWindows, SettingsView,
/// SupportWindows and the start path), shown on the headless platform: the key controls are there
/// and show what their view model holds. The mailbox is the mail stand-in's test user.
/// </summary>
public class DesktopViewsTests
{
    private const string Me = "tester@alvenix.test", Password = "tester-pass";
    private static readonly int ImapPort = int.Parse(Environment.GetEnvironmentVariable("IMAP_PORT") ?? "1143");

    [AvaloniaFact]
    public async Task MainWindow_ShowsEachPage_WithItsViewModel()
    {
        await using var desk = await Desk.OpenAsync();
        var main = desk.ShowMainWindow();

        Assert.Same(desk.Main, main.DataContext);
        Assert.Equal(desk.Main.WindowTitle, main.Title);
        Find<TextBox>(main, b => b.Name == "SearchBox");

        // Mail: the workspace with the account's folders, its mail and the reading pane.
        desk.Main.NavigateCommand.Execute("Mail");
        var mail = await Page<MailWorkspaceView>(main);
        Assert.IsType<MailWorkspaceViewModel>(mail.DataContext);
        await WaitUntil(() => Texts(mail).Any(t => t.Contains("Inbox")), "the Inbox folder in the mail workspace");
        Find<ReadingPaneView>(mail);
        Find<FilingPanelView>(mail);
        Find<BriefingCardView>(mail);
        Find<JobWorkCardView>(mail);
        Find<MailDashboard>(mail);
        Shows(mail, desk.Main.EmailListVM.Emails.First().Subject);

        desk.Main.NavigateCommand.Execute("Calendar");
        Assert.Same(desk.Main.CalendarVM, (await Page<CalendarView>(main)).DataContext);

        desk.Main.NavigateCommand.Execute("Contacts");
        Assert.Same(desk.Main.ContactsVM, (await Page<ContactsView>(main)).DataContext);

        // Settings: one card per account, with the account's address and its actions.
        desk.Main.NavigateCommand.Execute("Settings");
        var settings = await Page<SettingsView>(main);
        Assert.Same(desk.Main.SettingsVM, settings.DataContext);
        await WaitUntil(() => Texts(settings).Any(t => t.Contains(Me)), "the account card in Settings");
        Find<Button>(settings, b => b.Content as string == "Rules");

        desk.Main.NavigateCommand.Execute("Vault");
        Assert.Same(desk.Main.VaultGridVM, (await Page<VaultGridView>(main)).DataContext);
        main.Close();
    }

    [AvaloniaFact]
    public async Task WindowsOpenedFromTheMainWindow_ShowTheirViewModels()
    {
        await using var desk = await Desk.OpenAsync();
        using var opened = new OpenedWindows();
        var main = desk.ShowMainWindow();

        // A message in its own window, as opening it from the list does.
        var summary = desk.Main.EmailListVM.Emails.First();
        await desk.Main.OpenEmailInWindowAsync(summary.Id);
        var viewer = await opened.Wait<MessageViewerWindow>();
        Assert.IsType<MessageViewerViewModel>(viewer.DataContext);
        await WaitUntil(() => Texts(viewer).Any(t => t.Contains(summary.Subject)), "the message subject in the viewer");

        // A new message popped out into its own compose window, with the contact lists and
        // templates it opens.
        var composer = desk.Services.GetRequiredService<IComposeLaunchService>()
            .CreateComposer(null, "someone@alvenix.test", "Quarterly figures", "Numbers attached.", desk.Account);
        HostWindows.ShowCompose(composer);
        var compose = await opened.Wait<ComposeWindow>();
        Assert.Same(composer, compose.DataContext);
        Assert.Same(composer, HostWindows.ActiveComposer);
        Assert.Contains(Texts(compose), t => t.Contains("Quarterly figures"));
        Click(Find<Button>(compose, b => ToolTip.GetTip(b) as string == "Contact lists"));
        var lists = await opened.Wait<ContactListsWindow>();
        Shows(lists, ((AlveNix.Core.Contacts.ContactListsViewModel)lists.DataContext!).Error!);
        Click(Find<Button>(compose, b => ToolTip.GetTip(b) as string == "Reply templates"));
        var templates = await opened.Wait<ReplyTemplatesWindow>();
        Shows(templates, ((AlveNix.Core.Templates.ReplyTemplatesViewModel)templates.DataContext!).EmptyText);

        // The signature editor, from its command.
        desk.Main.OpenSignatureSettingsCommand.Execute(null);
        var signature = await opened.Wait<SignatureEditorWindow>();
        Assert.IsType<SignatureEditorViewModel>(signature.DataContext);
        Shows(signature, "Email Signature");

        // A new calendar event: the main window opens the editor for the view model it is given.
        desk.Main.CalendarVM.OpenEventEditorAction!(DateTime.Today.AddDays(1));
        var evt = await opened.Wait<EventEditorWindow>();
        Assert.Same(desk.Main.EventEditorVM, evt.DataContext);
        Shows(evt, ((EventComposeViewModel)evt.DataContext!).WindowTitle);

        // Ask TelnoTor, built as the main window's button builds it.
        var ask = new AskTelnotorWindow();
        ask.Show(main);
        var askVm = Assert.IsType<AskTelnotorViewModel>(ask.DataContext);
        Shows(ask, "Ask a question about your filed records");
        Find<TextBox>(ask, b => b.Name == "QuestionBox").Text = "Where is the roof quote?";
        Assert.Equal("Where is the roof quote?", askVm.Question);

        // Filing a folder into the records.
        var inbox = desk.Main.FolderListVM.AccountNodes.SelectMany(a => a.Folders).First(f => f.Path == "INBOX");
        HostWindows.ShowFolderFiling(inbox);
        var filing = await opened.Wait<FolderFilingWindow>();
        Shows(filing, ((FolderFilingViewModel)filing.DataContext!).Title);

        // Blocking the sender of a message asks first, in its own dialog.
        _ = desk.Services.GetRequiredService<BlockSenderActions>().BlockSenderAsync(desk.Account.Id, "pest@spam.test");
        var block = await opened.Wait<BlockSenderWindow>();
        Shows(block, ((BlockSenderViewModel)block.DataContext!).Title);
    }

    [AvaloniaFact]
    public async Task WindowsOpenedFromSettingsAndHelp_ShowTheirViewModels()
    {
        await using var desk = await Desk.OpenAsync();
        using var opened = new OpenedWindows();
        var main = desk.ShowMainWindow();
        desk.Main.NavigateCommand.Execute("Settings");
        var settings = await Page<SettingsView>(main);
        await WaitUntil(() => Texts(settings).Any(t => t.Contains(Me)), "the account card in Settings");

        // The account card's actions, each opening its dialog over the main window.
        Click(Find<Button>(settings, b => b.Content as string == "Rules"));
        var rules = await opened.Wait<MailRulesWindow>();
        Assert.IsType<MailRulesViewModel>(rules.DataContext);
        Shows(rules, "Rules act on new mail");
        rules.Close();

        Click(Find<Button>(settings, b => b.Content as string == "Blocked senders"));
        var blocked = await opened.Wait<BlockedSendersWindow>();
        Shows(blocked, ((BlockedSendersViewModel)blocked.DataContext!).Mailbox);
        blocked.Close();

        Click(Find<Button>(settings, b => b.Content as string == "Set up on phone"));
        var qr = await opened.Wait<QrTransferWindow>();
        Assert.IsType<AccountTransferViewModel>(qr.DataContext);
        Find<Image>(qr, i => i.Name == "QrImage");
        Shows(qr, "Set up this account on your phone");
        qr.Close();

        var outOfOffice = new OutOfOfficeWindow(new AlveNix.Core.OutOfOffice.OutOfOfficeViewModel(
            desk.Services.GetRequiredService<AlveNix.Core.OutOfOffice.OutOfOfficeService>(), desk.Account,
            desk.Services.GetRequiredService<AlveNix.Core.OutOfOffice.OutOfOfficeService>().For(Me)));
        outOfOffice.Show(main);
        Shows(outOfOffice, "Send automatic replies");
        outOfOffice.Close();

        Click(Find<Button>(settings, b => b.Content as string == "Secure mail…"));
        var secure = await opened.Wait<SecureMailWindow>();
        Assert.IsType<AlveNix.Core.Security.SMime.SecureMailViewModel>(secure.DataContext);
        Shows(secure, "Your certificates");
        secure.Close();

        // Help: report a problem and the user's own reports.
        Click(Find<Button>(settings, b => b.Content as string == "Report a problem"));
        var report = await opened.Wait<ReportProblemWindow>();
        Shows(report, ((ReportProblemViewModel)report.DataContext!).WindowTitle);
        Find<TextBox>(report, b => b.Name == "TitleBox");
        Click(Find<Button>(settings, b => b.Content as string == "My reports"));
        var mine = await opened.Wait<MyReportsWindow>();
        Assert.IsType<MyReportsViewModel>(mine.DataContext);
        Shows(mine, "My reports");
    }

    [AvaloniaFact]
    public async Task SavedDraftWithoutSignature_ReadThenEditedFromTheDraftsList_GetsNoPersonalSignature()
    {
        await using var desk = await Desk.OpenAsync();
        using var opened = new OpenedWindows();
        desk.ShowMainWindow();
        var subject = "Fence stain " + Guid.NewGuid().ToString("N")[..6];
        using (var client = new MailKit.Net.Imap.ImapClient())
        {
            await client.ConnectAsync("127.0.0.1", ImapPort, MailKit.Security.SecureSocketOptions.None);
            await client.AuthenticateAsync(Me, Password);
            var draft = new MimeKit.MimeMessage { Subject = subject, Body = new MimeKit.TextPart("html") { Text = "<p>Two coats.</p>" } };
            draft.From.Add(MimeKit.MailboxAddress.Parse(Me));
            await (await client.GetFolderAsync("Drafts")).AppendAsync(new MailKit.AppendRequest(draft, MailKit.MessageFlags.Draft));
        }
        // The account has a personal signature by the time the draft is edited.
        var signatures = desk.Services.GetRequiredService<SignatureService>();
        var kept = await signatures.GetPersonalSignatureAsync(Me);
        await signatures.SaveSignatureAsync(new UserSignature { AccountEmail = Me, IsDefault = true, HtmlContent = "<p>Cheers, Tess</p>" });
        try
        {
            // Drafts synced and listed; the draft read in the reading pane, then its row's "Edit draft".
            await desk.Services.GetRequiredService<IDataStore>().SaveFoldersAsync(
                await desk.Services.GetRequiredService<AccountManagerService>().GetServiceForAccount(desk.Account.Id)!.GetFoldersAsync(), desk.Account.Id);
            await desk.Services.GetRequiredService<EmailSyncService>().SynchronizeFolderAsync(desk.Account.Id, "Drafts", false);
            var list = desk.Main.EmailListVM;
            await list.LoadEmailsForFolder("Drafts", desk.Account.Id);
            list.SelectedSummary = list.Emails.Single(e => e.Subject == subject);
            await WaitUntil(() => list.SelectedEmail is { IsBodyDownloaded: true }, "the draft in the reading pane");
            list.EditDraftCommand.Execute(list.SelectedSummary);
            var composer = (ComposeViewModel)(await opened.Wait<ComposeWindow>()).DataContext!;
            var fresh = desk.Services.GetRequiredService<IComposeLaunchService>().CreateComposer(null, "", "", null, desk.Account);
            await WaitUntil(() => composer.Subject == subject && fresh.Body.Contains("Cheers"), "the draft, and the signature on a new message");

            Assert.Contains("Two coats.", composer.Body);
            Assert.DoesNotContain("Cheers", composer.Body);
        }
        finally
        {
            await signatures.SaveSignatureAsync(new UserSignature { AccountEmail = Me, IsDefault = true, HtmlContent = kept });
        }
    }

    [AvaloniaFact]
    public async Task Theme_PickedInSettings_IsWorn_AndKeptForTheNextStart()
    {
        await using var desk = await Desk.OpenAsync();
        var main = desk.ShowMainWindow();
        desk.Main.NavigateCommand.Execute("Settings");
        var settings = await Page<SettingsView>(main);
        desk.Main.SettingsVM.SelectedTabIndex = 3; // Sending, with Appearance at its foot
        await WaitUntil(() => Texts(settings).Contains("Appearance"), "the Appearance section");

        var graphite = Find<Button>(settings, b => b.Content as string == "Graphite");
        graphite.Command!.Execute(graphite.CommandParameter);

        Assert.Equal("Graphite", desk.Main.SelectedThemeName);
        Assert.Equal(Avalonia.Media.Color.Parse("#3C4043"),
            ((Avalonia.Media.ISolidColorBrush)Avalonia.Application.Current!.Resources["ThemePrimaryBrush"]!).Color);
        // What App reads before the first window of the next start.
        Assert.Equal("Graphite", AvaloniaThemeService.SavedThemeName);
    }

    [AvaloniaFact]
    public async Task StartWindows_ShowTheirState()
    {
        await using var desk = await Desk.OpenAsync();
        using var opened = new OpenedWindows();

        var login = LoginWindow.ShowAsync(desk.Services.GetRequiredService<LoginViewModel>());
        var loginWindow = await opened.Wait<LoginWindow>();
        Shows(loginWindow, "Sign in with browser");
        loginWindow.Close();
        Assert.False(await login);

        var splashVm = new SplashViewModel();
        var splash = new SplashWindow(splashVm);
        splash.Show();
        splashVm.StatusText = "Loading accounts...";
        splashVm.ProgressValue = 10;
        await WaitUntil(() => Texts(splash).Contains("Loading accounts..."), "the splash status");
        Assert.Equal(10, Find<ProgressBar>(splash).Value);
        splash.Close();

        var asked = MessageDialog.ShowAsync("Access restricted", "Please contact your administrator.", "OK");
        var dialog = opened.All.Last();
        Shows(dialog, "Please contact your administrator.");
        dialog.Close();
        Assert.False(await asked);
    }

    private static async Task<T> Page<T>(Window main) where T : Control
    {
        await WaitUntil(() => main.GetVisualDescendants().OfType<T>().Any(), typeof(T).Name + " on the main window");
        return main.GetVisualDescendants().OfType<T>().First();
    }

    /// <summary>
    /// The program's services as App.StartAsync sets them up before its main window (settings,
    /// Keychain protector, DesktopServices, data store, initial data), with the mail stand-in's test
    /// user as the one account.
    /// </summary>
    private sealed class Desk : IAsyncDisposable
    {
        public IServiceProvider Services { get; private init; } = null!;
        public MainViewModel Main { get; private init; } = null!;
        public EmailAccount Account { get; private init; } = null!;

        public static async Task<Desk> OpenAsync()
        {
            await EnsureInboxHasMailAsync();
            var config = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false).Build();
            AppBranding.Configure(config["AppData:FolderName"]);
            ApiEndpoints.Configure(config);
            AlveNix.Core.Services.Gmail.GmailAuthService.Configure(config);
            SecureCredentialHelper.Protector = KeychainCredentialKey.CreateProtector();
            SecureCredentialHelper.RequireProtector = true;
            Assert.NotNull(SecureCredentialHelper.Protector);

            DesktopServices.Configure();
            var services = DesktopServices.Services!;
            await services.GetRequiredService<IDataStore>().InitializeAsync();
            var accounts = services.GetRequiredService<AccountManagerService>();
            await accounts.LoadAccountsAsync();
            if (!accounts.Accounts.Any(a => a.EmailAddress == Me))
                Assert.True(accounts.AddAccount(new EmailAccount
                {
                    EmailAddress = Me,
                    Password = Password,
                    ImapServer = "127.0.0.1",
                    ImapPort = ImapPort,
                    SmtpServer = "127.0.0.1",
                    SmtpPort = int.Parse(Environment.GetEnvironmentVariable("SMTP_PORT") ?? "1587"),
                    AllowUnencryptedImap = true,
                    AllowUnencryptedSmtp = true,
                }));

            var main = services.GetRequiredService<MainViewModel>();
            await main.LoadInitialDataAsync();
            Assert.Equal(Me, main.CurrentAccount?.EmailAddress);
            // On a first start the Inbox is listed from the empty cache while its first sync runs;
            // the user then opens the Inbox again, as here until the synced mail is listed.
            var clicked = DateTime.UtcNow;
            await WaitUntil(() =>
            {
                if (main.EmailListVM.Emails.Count > 0) return true;
                var inbox = main.FolderListVM.AccountNodes.SelectMany(a => a.Folders).FirstOrDefault(f => f.Path == "INBOX");
                if (inbox != null && DateTime.UtcNow - clicked > TimeSpan.FromSeconds(2))
                {
                    main.FolderListVM.SelectedFolder = null;
                    main.FolderListVM.SelectedFolder = inbox;
                    clicked = DateTime.UtcNow;
                }
                return false;
            }, "the Inbox to list the stand-in's mail");
            return new Desk { Services = services, Main = main, Account = main.CurrentAccount! };
        }

        /// <summary>Other tests share the stand-in's mailbox: a message arrives when the Inbox is empty.</summary>
        private static async Task EnsureInboxHasMailAsync()
        {
            using var client = new MailKit.Net.Imap.ImapClient();
            await client.ConnectAsync("127.0.0.1", ImapPort, MailKit.Security.SecureSocketOptions.None);
            await client.AuthenticateAsync(Me, Password);
            await client.Inbox.OpenAsync(MailKit.FolderAccess.ReadOnly);
            if (client.Inbox.Count == 0)
            {
                var message = new MimeKit.MimeMessage { Subject = "Welcome to the desktop" };
                message.From.Add(MimeKit.MailboxAddress.Parse("Ravi Kumar <ravi@alvenix.test>"));
                message.To.Add(MimeKit.MailboxAddress.Parse(Me));
                message.Body = new MimeKit.TextPart("plain") { Text = "Your mailbox is ready." };
                await client.Inbox.AppendAsync(new MailKit.AppendRequest(message, MailKit.MessageFlags.None));
            }
            await client.DisconnectAsync(true);
        }

        public MainWindow ShowMainWindow()
        {
            var main = new MainWindow { DataContext = Main };
            main.Show();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            return main;
        }

        public async ValueTask DisposeAsync()
        {
            await Main.ShutdownAsync();
            // The account's mail connections end here rather than with the process, so the next
            // test stays within the stand-in's connections per user.
            var accounts = Services.GetRequiredService<AccountManagerService>();
            foreach (var account in accounts.Accounts)
                if (accounts.GetServiceForAccount(account.Id) is IAsyncDisposable mail) await mail.DisposeAsync();
            await ((IAsyncDisposable)Services).DisposeAsync();
        }
    }
}
