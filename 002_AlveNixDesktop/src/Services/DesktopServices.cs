/*
 * Builds the app's dependency-injection container and starts its long-running services. It loads
 * an optional appsettings.json from the app's base directory and registers logging, platform
 * adapters, mail, identity, voice and view-model services. A caller-supplied callback may then
 * change those registrations before the provider is built. The built provider is published through
 * the Services property and the core ServiceLocator, and a fixed sequence of services is then
 * started. Services and Configuration stay null until Configure has run, so it must be called
 * before anything reads them.
 */
using Avalonia;
using Avalonia.Logging;
using Avalonia.Platform;
using AlveNix.Core.Auth;
using AlveNix.Core.Briefing;
using AlveNix.Core.Contacts;
using AlveNix.Core.Factories;
using AlveNix.Core.Interfaces;
using AlveNix.Core.LargeFiles;
using AlveNix.Core.OutOfOffice;
using AlveNix.Core.Rules;
using AlveNix.Core.Services;
using AlveNix.Core.Services.Gmail;
using AlveNix.Core.Support;
using AlveNix.Core.Templates;
using AlveNix.Core.Updates;
using AlveNix.Core.Voice;
using AlveNix.Desktop.Views;
using SyvaNix.Helper;
using SyvaNix.Services;
using AlveNix.Core.Records;
using AlveNix.Core.ViewModels;
using SyvaNix.ViewModels;
using Telnotor.Identity.Client;
using Telnotor.Identity.Client.Wpf;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using SkiaSharp;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace AlveNix.Desktop.Services;

public static class DesktopServices
{
    /// <summary>
    /// Null until Configure builds the provider; each later call to Configure assigns a newly built
    /// provider here.
    /// </summary>
    public static IServiceProvider? Services { get; private set; }

    /// <summary>
    /// Assigned first in Configure, before the container exists, so the factory lambdas below that
    /// read it (identity options, Microsoft mail settings) see the loaded values when they run at
    /// resolution time.
    /// </summary>
    public static IConfiguration? Configuration { get; private set; }

    /// <summary>
    /// Registrations are only recorded here; the factory lambdas run later, on first resolution, so
    /// one registration may depend on another that appears further down.
    /// </summary>
    public static void Configure(Action<IServiceCollection>? overrides = null)
    {
        // Because the file is optional, a missing appsettings.json gives an empty configuration
        // instead of an exception; later reads such as Configuration["Microsoft:ClientId"] then
        // return null, and GetValue<int?> returns null.
        Configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .Build();


        var services = new ServiceCollection();

        // Routes ILogger<T> requests, such as the one in the TelnotorAuthClient factory, to
        // Serilog; dispose: false means disposing the logging provider leaves the Serilog logger
        // undisposed.
        services.AddLogging(b => b.AddSerilog(dispose: false));
        // A separate logger abstraction from ILogger<T>, created once on first request with the
        // fixed source name "AlveNix.Mac" on every OS.
        services.AddSingleton<ILoggerService>(_ =>
            new AppLogger("AlveNix.Mac"));

        services.AddSingleton<IDialogService, AvaloniaDialogService>();
        services.AddSingleton<IDispatcherService, AvaloniaDispatcherService>();
        services.AddSingleton<IThemeService, AvaloniaThemeService>();
        services.AddSingleton<ISmtpService, SmtpService>();

        services.AddSingleton<IFileService, AvaloniaFileService>();
        services.AddSingleton<ILinkService, SyvaNix.Services.WpfLinkService>();

        services.AddSingleton<AlveNixHelper>();
        services.AddSingleton<ISemanticSearchService, SemanticSearchService>();

        services.AddSingleton<ICacheKeyStore, KeychainCacheKeyStore>();
        services.AddSingleton<IDataStore, LiteDbDataStore>();
        services.AddSingleton<IImapClientFactory, ImapClientFactory>();

        services.AddSingleton<GmailAuthService>();

        services.AddSingleton<EmailOutboxService>();
        services.AddSingleton<UndoSendService>();
        // A factory is needed because the constructor also takes the accounts base folder path,
        // which the container cannot supply. GetService returns null for an unregistered type, but
        // IMailOAuthTokenSource is registered further down, so by default this receives the
        // MicrosoftMailAuth singleton.
        services.AddSingleton<AccountManagerService>(sp =>
            new AccountManagerService(
                sp.GetRequiredService<IImapClientFactory>(),
                sp.GetRequiredService<ILoggerService>(),
                sp.GetRequiredService<IDataStore>(),
                sp.GetRequiredService<GmailAuthService>(),
                MacPaths.AccountsBaseFolder,
                sp.GetService<IMailOAuthTokenSource>()));
        services.AddSingleton<BackgroundJobManager>();
        services.AddSingleton<EmailSyncService>();
        services.AddSingleton<BackgroundSyncService>();
        services.AddSingleton<SearchService>();
        services.AddSingleton<AiAssistantService>();
        services.AddSingleton<SignatureService>();
        services.AddSingleton<MlEngineApiService>();
        services.AddSingleton<DirectoryApiService>();
        services.AddSingleton<ChatMeetingLinkService>();
        services.AddSingleton<CalendarApiService>();
        services.AddSingleton<ProfilePhotoApiService>();
        services.AddSingleton<IProfilePhotoService, AvaloniaProfilePhotoService>();
        services.AddSingleton<ProfilePhotoManager>();

        services.AddSingleton<IdentitySession>();
        services.AddSingleton<PortalApiService>();
        services.AddSingleton<AccessStateStore>();
        services.AddSingleton<AccessRecheckService>();
        services.AddSingleton<RecordsApiClient>();
        services.AddSingleton<OutOfOfficeApiClient>();
        services.AddSingleton<GmailVacationService>();
        services.AddSingleton<OutOfOfficeService>();
        services.AddSingleton<OutOfOfficeBarViewModel>();

        // Update check + in-place self-update
        services.AddSingleton<IUpdatePlatform, SyvaNix.Services.DesktopUpdatePlatform>();
        // The explicit factory picks the constructor that takes only the update platform and the
        // logger.
        services.AddSingleton<UpdateCheckService>(sp =>
            new UpdateCheckService(sp.GetRequiredService<IUpdatePlatform>(),
                                   sp.GetRequiredService<ILoggerService>()));
        services.AddSingleton<UpdateBannerViewModel>();

        // Help & feedback + in-app support (Mac for now)
        services.AddSingleton(sp => SupportEnvironment.ForHost(
            sp.GetRequiredService<IUpdatePlatform>(),
            System.OperatingSystem.IsMacOS() ? "Mac" : null));
        services.AddSingleton<SupportClient>();
        services.AddSingleton<SupportOutbox>();
        services.AddSingleton<CrashReporter>();
        services.AddSingleton<SupportService>();

        // Company-wide signature (Portal)
        services.AddSingleton<CompanySignatureService>();

        // Rules & Blocked Senders
        services.AddSingleton<MailRuleStore>(_ => new MailRuleStore(MailRuleStore.DefaultPath()));
        services.AddSingleton<MailRulesService>();
        services.AddSingleton<ServerRulesService>();
        services.AddSingleton<BlockedSendersService>();
        services.AddSingleton<IBlockSenderDialog, AvaloniaBlockSenderDialog>();
        services.AddSingleton<BlockSenderActions>();

        // Reply Templates
        services.AddSingleton<ReplyTemplatesService>();

        // Large-file uploads / sharing links
        services.AddSingleton<LargeFileService>();
        
        // Contacts / Distribution Lists
        services.AddSingleton<ContactListsService>();

        // Mailbox export & backup
        services.AddSingleton<MailboxExport>();
        services.AddSingleton<MailboxExportRunner>();

        services.AddSingleton<SharedMailboxService>();
        services.AddSingleton<RecordsSession>();
        services.AddSingleton<RecommendationEngine>();
        services.AddSingleton<FilingService>();
        services.AddSingleton<ConversationGrouper>();
        services.AddSingleton<FilingPanelViewModel>();
        // Transient, so each resolution creates a fresh instance, unlike the surrounding
        // singletons.
        services.AddTransient<AskTelnotorViewModel>();
        services.AddSingleton<VaultBrowserViewModel>();
        services.AddSingleton<VaultGridViewModel>();
        services.AddSingleton<IComposeLaunchService, AlveNix.Core.Services.ComposeLaunchService>();

        // Voice Intelligence (gateway) — open mic + wake-word session.
        // ---- Voice assistant wiring --------------------------
        // Use the native Mac capture/playback implementations.
        if (OperatingSystem.IsMacOS()) services.AddSingleton<IVoiceAudioCapture, MacVoiceCapture>();
        else services.AddSingleton<IVoiceAudioCapture, AlveNix.Stubs.WavVoiceCapture>();
        // Playback is always MacWavPlayback, while the capture registration just above switches on
        // the operating system.
        services.AddSingleton<IAudioPlayback, MacWavPlayback>();
        services.AddSingleton<GatewayTextToSpeechClient>();
        // The composite gets a MacTextToSpeech created directly rather than from the container,
        // the gateway client, the shared playback and a callback that writes messages to
        // ILoggerService as information.
        services.AddSingleton<ITextToSpeechService>(sp => new CompositeTextToSpeechService(
                new MacTextToSpeech(),
                sp.GetRequiredService<GatewayTextToSpeechClient>(),
                sp.GetRequiredService<IAudioPlayback>(),
                m => sp.GetRequiredService<ILoggerService>().LogInformation(m)));
        services.AddSingleton<AlveNix.Core.Voice.IVoiceNavigationService, MacVoiceNavigationService>();
        services.AddSingleton<AlveNix.Core.Voice.ISpeechToTextProvider, GatewaySpeechToTextProvider>();
        // The provider argument is unused; LazyVoiceActivityDetector.SileroOrEnergy chooses which
        // detector to use.
        services.AddSingleton<AlveNix.Core.Voice.IVoiceActivityDetector>(_ =>
        {
            // Prefer Silero VAD; fall back to energy VAD if the model / runtime is missing.
            return AlveNix.Core.Voice.LazyVoiceActivityDetector.SileroOrEnergy();
        });
        // Built by hand so the fallback receives the same AiAssistantService and logger singletons
        // as the rest of the app.
        services.AddSingleton<AlveNix.Core.Voice.ILlmIntentFallback>(sp => new AlveNix.Core.Voice.LlmIntentFallback(
            sp.GetRequiredService<AlveNix.Core.Services.AiAssistantService>(), sp.GetRequiredService<AlveNix.Core.Interfaces.ILoggerService>()));
        services.AddSingleton<AlveNix.Core.Voice.VoiceSessionManager>();
        // Driven by the same raw capture the Voice Assistant uses.
        services.AddSingleton<AlveNix.Core.Voice.WakeWordMonitor>(sp =>
        {
            // The logger is resolved once and captured by both callbacks: warnings go through the
            // constructor callback and information through LogInfo, each prefixed with "[Wake] ".
            // The capture passed in is the singleton IVoiceAudioCapture registered above.
            var log = sp.GetRequiredService<ILoggerService>();
            return new AlveNix.Core.Voice.WakeWordMonitor(
                sp.GetRequiredService<AlveNix.Core.Voice.IVoiceAudioCapture>(),
                m => log.LogWarning("[Wake] " + m))
            {
                LogInfo = m => log.LogInformation("[Wake] " + m),
            };
        });

        services.AddSingleton<BriefingViewModel>();
        services.AddSingleton<JobWorkCardViewModel>();
        services.AddSingleton<JobWorkFollowUpService>();
        // The options are bound from the "Identity" section on first resolution; if that section
        // is missing, the options keep their default values. Configuration is non-null here
        // because Configure assigns it before any resolution.
        services.AddSingleton(_ =>
        {
            var opts = new RnIdentityOptions();
            Configuration!.GetSection("Identity").Bind(opts);
            return opts;
        });

        services.AddSingleton<ITokenStore, FileTokenStore>();
        // One loopback browser is shared by MicrosoftMailAuth and TelnotorAuthClient, and both
        // take its RedirectUri, so both sign-in flows use the same redirect URI.
        services.AddSingleton(_ => new LoopbackSystemBrowser("AlveNix"));

        // Mail mailbox OAuth (Microsoft 365 / Outlook.com IMAP via XOAUTH2). Reuses the
        // same redirect URI the IAM client loopback browser picked at startup.
        services.AddSingleton<MicrosoftMailAuth>(sp => new MicrosoftMailAuth(
            sp.GetRequiredService<ILoggerService>(),
            sp.GetRequiredService<LoopbackSystemBrowser>(),
            sp.GetRequiredService<LoopbackSystemBrowser>().RedirectUri,
            Configuration["Microsoft:ClientId"], Configuration["Microsoft:Authority"],
            Configuration["Microsoft:ImapHost"], Configuration.GetValue<int?>("Microsoft:ImapPort"),
            Configuration["Microsoft:SmtpHost"], Configuration.GetValue<int?>("Microsoft:SmtpPort")));
        // Forwards the interface to the existing MicrosoftMailAuth singleton. Registering it as
        // AddSingleton<IMailOAuthTokenSource, MicrosoftMailAuth> would construct a second,
        // separate instance instead.
        services.AddSingleton<IMailOAuthTokenSource>(sp => sp.GetRequiredService<MicrosoftMailAuth>());

        // The factory collects the options, token store, shared browser and typed logger, and
        // passes the browser's RedirectUri explicitly as the redirect.
        services.AddSingleton<TelnotorAuthClient>(sp =>
        {
            var opts = sp.GetRequiredService<RnIdentityOptions>();
            var store = sp.GetRequiredService<ITokenStore>();
            var browser = sp.GetRequiredService<LoopbackSystemBrowser>();
            var logger = sp.GetRequiredService<ILogger<TelnotorAuthClient>>();
            return new TelnotorAuthClient(opts, store, browser, logger, browser.RedirectUri);
        });
        services.AddSingleton<IAccessTokenProvider, SyvaNix.Security.TelnotorAuthAccessTokenProvider>();


        services.AddSingleton<VoiceAssistantViewModel>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<FolderListViewModel>();
        services.AddSingleton<EmailListViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<ReadingPaneViewModel>();
        // Transient, so every resolution creates a new login view model with fresh state.
        services.AddTransient<LoginViewModel>();

        services.AddSingleton<SignInAgainViewModel>();

        services.AddSingleton<MailWorkspaceViewModel>();


        services.AddSingleton<CalendarViewModel>();


        services.AddSingleton<ContactsViewModel>();

        // Account transfer (export/import + QR) — created per-dialog, not a singleton.
        services.AddSingleton<AccountTransferService>();
        // Each dialog receives its own view model, but all of them share the one
        // AccountTransferService singleton registered above.
        services.AddTransient<AccountTransferViewModel>();

        // Runs after every default registration and before the build. Microsoft DI resolves the
        // last registration of a type, so an override here replaces the default, for example when
        // swapping IDataStore.
        overrides?.Invoke(services);
        Services = services.BuildServiceProvider();
        // Core code that resolves services through the static locator uses this same provider and
        // therefore gets the same singletons.
        AlveNix.Core.DependencyInjection.ServiceLocator.Provider = Services;
        // Resolving each service here creates it, and its dependency graph, eagerly instead of on
        // first use. The calls run in this order, and an exception from any constructor or Start
        // stops Configure, leaving the later services unstarted while Services is already
        // assigned.
        Services.GetRequiredService<RecordsSession>().Start();
        Services.GetRequiredService<OutOfOfficeService>().Start();
        Services.GetRequiredService<CompanySignatureService>().Start();
        Services.GetRequiredService<MailRulesService>().Start();
        Services.GetRequiredService<ServerRulesService>().Start();
        Services.GetRequiredService<BlockedSendersService>().Start();
        Services.GetRequiredService<ReplyTemplatesService>().Start();
        Services.GetRequiredService<ContactListsService>().Start();
        Services.GetRequiredService<SharedMailboxService>().Start();
        Services.GetRequiredService<FilingService>().Start();
        // CrashReporter is hooked in with Install rather than Start, after every other service
        // except SupportService.
        Services.GetRequiredService<CrashReporter>().Install();
        // SupportService is started last, after the crash reporter is installed.
        Services.GetRequiredService<SupportService>().Start();
    }
}
