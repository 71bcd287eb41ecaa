/*
 * Builds the application's single dependency-injection container. It reads an optional
 * appsettings.json, registers logging, UI, data, mail, identity and view-model services, and then
 * publishes the built provider and configuration through static properties. Configure must run
 * before anything reads Services or Configuration, because both stay null until then. Every
 * registration except LoginViewModel is a singleton, so each type is created once on first resolve
 * and shared for the life of the provider.
 */
using System;
using CommunityToolkit.Mvvm.DependencyInjection;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Services;
using AlveNix.Core.Factories;
using AlveNix.Core.ViewModels;
using SyvaNix.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Telnotor.Identity.Client;
using Telnotor.Identity.Client.Wpf;
using IdentityModel.OidcClient.Browser;
using AlveNix.Core.Auth;
using AlveNix.Core.Services.Gmail;
using SyvaNix.Security;
using SyvaNix.ViewModels;
using Microsoft.Extensions.Logging;
using Serilog;
using SyvaNix.Helper;

namespace SyvaNix
{
    public static class AppServices
    {
        /// <summary>
        /// Null until Configure finishes. Calling Configure again replaces it with a new provider,
        /// and singletons already resolved from the old provider are not carried over.
        /// </summary>
        public static IServiceProvider Services { get; private set; }
        /// <summary>
        /// The RnIdentityOptions factory also reads this property at resolve time, not at
        /// registration, so it must still be assigned when that service is first requested.
        /// </summary>
        public static IConfiguration Configuration { get; private set; }

        public static void Configure()
        {
            // Load configuration from appsettings.json
            Configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
                .Build();

            var serviceCollection = new ServiceCollection();

            // ── Logging ──
            serviceCollection.AddLogging(builder =>
            {
                // With no logger argument, ILogger<T> requests, such as the one TelnotorAuthClient
                // needs, are routed into Serilog. No Serilog sinks are configured in this method.
                builder.AddSerilog();
            });
            serviceCollection.AddSingleton<ILoggerService, AppLogger>();

            // ── UI & System Services ──
            serviceCollection.AddSingleton<IDialogService, WpfDialogService>();
            serviceCollection.AddSingleton<IDispatcherService, WpfDispatcherService>();
            serviceCollection.AddSingleton<IThemeService, WpfThemeService>();
            serviceCollection.AddSingleton<ISmtpService, SmtpService>();
            serviceCollection.AddSingleton<IFileService, WpfFileService>();
            serviceCollection.AddSingleton<ILinkService, WpfLinkService>();
            serviceCollection.AddSingleton<AlveNixHelper>();
            serviceCollection.AddSingleton<ISemanticSearchService, SemanticSearchService>();

            // ── Core Services ──
            serviceCollection.AddSingleton<IDataStore, LiteDbDataStore>();
            serviceCollection.AddSingleton<IImapClientFactory, ImapClientFactory>();
            serviceCollection.AddSingleton<GmailAuthService>();
            serviceCollection.AddSingleton<EmailOutboxService>();
            serviceCollection.AddSingleton<UndoSendService>();
            serviceCollection.AddSingleton<AccountManagerService>();
            serviceCollection.AddSingleton<BackgroundJobManager>();
            serviceCollection.AddSingleton<EmailSyncService>();
            serviceCollection.AddSingleton<BackgroundSyncService>();
            serviceCollection.AddSingleton<SearchService>();
            serviceCollection.AddSingleton<AiAssistantService>();
            serviceCollection.AddSingleton<SignatureService>();
            serviceCollection.AddSingleton<MlEngineApiService>();
            serviceCollection.AddSingleton<DirectoryApiService>();
            serviceCollection.AddSingleton<ChatMeetingLinkService>();
            serviceCollection.AddSingleton<CalendarApiService>();
            serviceCollection.AddSingleton<ProfilePhotoApiService>();
            serviceCollection.AddSingleton<IProfilePhotoService, WpfProfilePhotoService>();
            serviceCollection.AddSingleton<ProfilePhotoManager>();
            serviceCollection.AddSingleton<IdentitySession>();
            serviceCollection.AddSingleton<PortalApiService>();
            serviceCollection.AddSingleton<AccessStateStore>();

            // Binds the keys under the Identity section onto a fresh options object when it is
            // first requested. If appsettings.json is absent or has no such section, the object
            // keeps its default property values.
            serviceCollection.AddSingleton<RnIdentityOptions>(sp =>
            {
                var opts = new RnIdentityOptions();
                Configuration.GetSection("Identity").Bind(opts);
                return opts;
            });
            // A factory is needed here because the constructor takes a plain folder-name string,
            // which the container cannot supply by itself.
            serviceCollection.AddSingleton<ITokenStore>(_ => new DpapiTokenStore(
                AlveNix.Core.AppData.AppBranding.LocalFolderName));
            serviceCollection.AddSingleton(_ => new LoopbackSystemBrowser("TelnoTor Email"));
            // Both GetRequiredService calls for LoopbackSystemBrowser return the same singleton,
            // so the redirect URI passed last belongs to the browser instance passed before it.
            // Any missing registration makes the first resolve of the client throw.
            serviceCollection.AddSingleton(sp => new TelnotorAuthClient(
                sp.GetRequiredService<RnIdentityOptions>(),
                sp.GetRequiredService<ITokenStore>(),
                sp.GetRequiredService<LoopbackSystemBrowser>(),
                sp.GetRequiredService<ILogger<TelnotorAuthClient>>(),
                sp.GetRequiredService<LoopbackSystemBrowser>().RedirectUri));
            serviceCollection.AddSingleton<IAccessTokenProvider, TelnotorAuthAccessTokenProvider>();

            // ── ViewModels ──
            serviceCollection.AddSingleton<MainViewModel>();
            serviceCollection.AddSingleton<FolderListViewModel>();
            serviceCollection.AddSingleton<EmailListViewModel>();
            serviceCollection.AddSingleton<SettingsViewModel>();
            serviceCollection.AddSingleton<ReadingPaneViewModel>();
            // Transient, so every resolve yields a fresh login view model instead of reusing one.
            serviceCollection.AddTransient<LoginViewModel>();
            serviceCollection.AddSingleton<MailWorkspaceViewModel>();
            serviceCollection.AddSingleton<CalendarViewModel>();
            serviceCollection.AddSingleton<ContactsViewModel>();

            // Only from this point does the static Services property expose the container. No
            // service instance is created here, since singletons are built on first resolve.
            Services = serviceCollection.BuildServiceProvider();
        }
    }
}
