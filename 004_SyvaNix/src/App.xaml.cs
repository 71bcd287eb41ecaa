/*
 * Gates the WPF mail client behind several checks before any mail content appears. It reads boot
 * settings, moves legacy data folders and builds the service container. It then requires sign-in,
 * a portal registration check (with a cached, offline fallback) and Windows Hello or the local
 * lock window. A splash view shows progress while the store initializes and data loads, and then
 * the main window takes over. Toast clicks that arrive before the main window exists are held in a
 * static field and routed later. Resume and session unlock bring the lock window back, and exit
 * stops background services before flushing logs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;
using AlveNix.Core.AppData;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Services;
using AlveNix.Core.ViewModels;
using SyvaNix.Security;
using SyvaNix.ViewModels;
using SyvaNix.Views;
using Telnotor.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using Serilog;

namespace SyvaNix
{
    public partial class App : Application
    {
        /// <summary>
        /// Null until AppServices.Configure succeeds; the startup catch block tests it to choose
        /// between logging the error and showing a message box.
        /// </summary>
        private ILoggerService? _logger;
        /// <summary>
        /// Remembers the lock window opened by ShowAppLock, so a second resume or unlock event does
        /// not stack another lock dialog while one is still loaded.
        /// </summary>
        private LockScreenWindow? _currentLockScreen;
        // Buffers a navigation request that arrived before the main window
        // was ready (cold launch through a toast click).
        private static (string accountId, string folderPath, uint uid)? _pendingToastNavigation;

        /// <summary>
        /// Because this is async void, failures after an await are handled only by the try/catch
        /// below. Every early exit calls Shutdown itself because ShutdownMode stays
        /// OnExplicitShutdown until the main window is shown.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Raises the binding trace threshold so only critical data-binding errors reach trace
            // output.
            PresentationTraceSources.DataBindingSource.Switch.Level =
                SourceLevels.Critical;

            // Runs before the try block so the dispatcher crash hook and the Ctrl+Shift+L handler
            // cover every window opened later, including the sign-in dialog.
            SetupExceptionHandling();
            // Subscribed before the first await; if the main window is not ready when a toast is
            // clicked, the handler only buffers the request in _pendingToastNavigation.
            RegisterToastActivation();
            // Keep the app alive while the sign-in and lock dialogs open and
            // close before the main window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            base.OnStartup(e);

            try
            {
                // App data folder branding must be configured before the
                // services are set up.
                var bootConfig = new ConfigurationBuilder()
                    .SetBasePath(AppContext.BaseDirectory)
                    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
                    .Build();
                // AppBranding supplies the folder names MigrateLegacyDataFolder uses, so it must
                // be configured before that call.
                AppBranding.Configure(bootConfig["AppData:FolderName"]);

                AlveNix.Core.AppData.ApiEndpoints.Configure(bootConfig);
                AlveNix.Core.Services.Gmail.GmailAuthService.Configure(bootConfig);
                // Runs before AppServices.Configure so services that open files under the branded
                // folders already see the moved data.
                MigrateLegacyDataFolder();

                AppServices.Configure();
                _logger = AppServices.Services.GetRequiredService<ILoggerService>();
                _logger.LogInformation("=================================================");
                _logger.LogInformation($"Application Starting... Version: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}");
                _logger.LogInformation($"OS: {Environment.OSVersion}");

                var themeService = AppServices.Services.GetRequiredService<IThemeService>();
                // The theme is always forced to Light at startup.
                themeService.ApplyTheme(AlveNix.Core.enums.AppTheme.Light);

                // 1) Sign-in is mandatory. Login screen runs first so the
                //    user can identify themselves before any app content
                //    is shown. Cancel/close exits the app.
                if (!await EnsureSignedInAsync())
                {
                    _logger.LogInformation("User cancelled sign-in. Exiting.");
                    Current.Shutdown();
                    return;
                }

                // Must follow sign-in because it relies on the IdentitySession that sign-in fills,
                // including UserId for the cached entitlement.
                var (isRegistered, registrationMessage) = await EnsureRegisteredAsync();
                if (!isRegistered)
                {
                    _logger.LogWarning("Registration check failed: " + registrationMessage);
                    MessageBox.Show(registrationMessage, "Access restricted", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Current.Shutdown();
                    return;
                }

                // 2) Windows Hello verification. The local lock screen is
                //    used only when Hello verification fails or is unavailable.
                bool helloSucceeded = await WindowsHelloAuthService.VerifyUserAsync("Sign in to access your emails.");

                // Nullable because ShowDialog returns bool?; the != true test below treats both
                // null and false as not unlocked.
                bool? unlocked = false; 
                if (helloSucceeded)
                {
                    unlocked = true;
                }
                else
                {
                    // Reached when Hello reports failure or is unavailable; closing the lock
                    // window without unlocking ends the app below.
                    unlocked = new LockScreenWindow().ShowDialog();
                }

                if (unlocked != true)
                {
                    Current.Shutdown();
                    return;
                }

                // 3) Now show the splash + main UI.
                _logger.LogInformation("Showing Splash Screen");
                var splashVM = new SplashViewModel();
                var splashWindow = new SplashView { DataContext = splashVM };
                splashWindow.Show();

                // Initialize DB Indexes before loading data
                _logger.LogInformation("Initializing Database Indexes...");
                // Must finish before LoadInitialDataAsync, which reads from the same store.
                await AppServices.Services.GetRequiredService<IDataStore>().InitializeAsync();

                var mainViewModel = AppServices.Services.GetRequiredService<MainViewModel>();

                // Progress<T> captures the UI SynchronizationContext when it is created here, so
                // reports from LoadInitialDataAsync update the splash bindings on the UI thread.
                var progress = new Progress<(string Message, int Percent)>(update =>
                {
                    splashVM.StatusText = update.Message;
                    splashVM.ProgressValue = update.Percent;
                });

                _logger.LogInformation("Loading Initial Data...");
                await mainViewModel.LoadInitialDataAsync(progress);
                // The outbox starts only after the initial load; StopBackgroundWorkAsync stops it
                // on exit.
                AppServices.Services.GetRequiredService<EmailOutboxService>().Start();

                _logger.LogInformation("Data Loaded. Showing Main Window.");
                var mainWindow = new MainView { DataContext = mainViewModel };
                // MainWindow is assigned and the shutdown mode switched before Show, so from now
                // on closing the main window ends the app, which the earlier dialogs could not do.
                MainWindow = mainWindow;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                mainWindow.Show();

                // The splash is closed only after the main window is visible, so some window is on
                // screen throughout.
                splashWindow.Close();

                // If a toast was clicked during startup, route it now that the main
                // window is live.
                var pending = _pendingToastNavigation;
                if (pending.HasValue)
                {
                    _pendingToastNavigation = null;
                    _ = mainViewModel.NavigateToEmailAsync(pending.Value.accountId, pending.Value.folderPath, pending.Value.uid);
                }

                // Subscribed only after full startup, so lock prompts cannot appear over the
                // sign-in or Hello steps; these static events are detached again in OnExit.
                SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
                SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            }
            catch (Exception ex)
            {
                // A failure before the logger exists (for example, in configuration or the
                // container) gets a message box; later failures are only logged and the app exits
                // without a dialog.
                var msg = "Fatal Startup Error: " + ex.Message;
                if (_logger != null)
                {
                    _logger.LogError(msg, ex);
                }
                else
                {
                    MessageBox.Show(msg, "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Needed because ShutdownMode may still be OnExplicitShutdown when the error
                // occurs.
                Shutdown();
            }
        }

        /// <summary>
        /// OnExit runs on the UI thread, so waiting on the stop task with Wait could deadlock any
        /// continuation that needs the dispatcher. A nested DispatcherFrame keeps pumping messages
        /// until the task completes.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            _logger?.LogInformation("Application Exiting...");
            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;

            // Stop background work before flushing logs.
            var stopTask = StopBackgroundWorkAsync();
            var frame = new System.Windows.Threading.DispatcherFrame();
            // The continuation runs on the thread pool, so ending the frame does not depend on the
            // dispatcher that the frame is holding.
            stopTask.ContinueWith(_ => frame.Continue = false, System.Threading.Tasks.TaskScheduler.Default);
            System.Windows.Threading.Dispatcher.PushFrame(frame);

            // Flush and close the log file so the final lines are not lost on exit
            Log.CloseAndFlush();

            base.OnExit(e);
        }

        /// <summary>
        /// Each step has its own empty catch so one failing service does not skip the rest, and
        /// GetService skips types that are not registered. The fixed order is sync, then undo-send
        /// release, then outbox, then the main view model.
        /// </summary>
        private async System.Threading.Tasks.Task StopBackgroundWorkAsync()
        {
            try { if (AppServices.Services.GetService<BackgroundSyncService>() is { } sync) await sync.DisposeAsync(); } catch { }
            try { AppServices.Services.GetService<UndoSendService>()?.ReleaseAllNow(); } catch { }
            try { if (AppServices.Services.GetService<EmailOutboxService>() is { } outbox) await outbox.StopAsync(); } catch { }

            // Let the main view model finish its pending work.
            try
            {
                if (AppServices.Services.GetService<MainViewModel>() is { } mainVm)
                    await mainVm.ShutdownAsync();
            }
            catch { }
        }

        /// <summary>
        /// Three legacy locations are checked. Both local ones target the same LocalFolderName, so
        /// the first may be renamed whole and the second is merged entry by entry into it. Any
        /// exception leaves the remaining moves undone.
        /// </summary>
        private static void MigrateLegacyDataFolder()
        {
            try
            {
                var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                MoveFolderContents(Path.Combine(roaming, "AlveNixClient"), Path.Combine(roaming, AppBranding.RoamingFolderName));
                MoveFolderContents(Path.Combine(local, "SyvaNix"), Path.Combine(local, AppBranding.LocalFolderName));
                MoveFolderContents(Path.Combine(local, "AlveNix"), Path.Combine(local, AppBranding.LocalFolderName));
            }
            catch (Exception)
            {
                // App can continue with empty local data when migration is not possible.
            }
        }

        /// <summary>
        /// When the new folder is absent, the old one is renamed as a whole. Otherwise, each
        /// top-level entry moves only if its name is free in the new folder. Entries whose names
        /// already exist there stay in the old folder and are removed by the recursive delete, so
        /// existing new data wins.
        /// </summary>
        private static void MoveFolderContents(string oldFolder, string newFolder)
        {
            if (!Directory.Exists(oldFolder))
            {
                return;
            }

            try
            {
                if (!Directory.Exists(newFolder))
                {
                    Directory.Move(oldFolder, newFolder);
                    return;
                }

                foreach (var item in Directory.EnumerateFileSystemEntries(oldFolder))
                {
                    var name = Path.GetFileName(item);
                    var target = Path.Combine(newFolder, name);
                    // A file whose name matches a directory in the target passes this test, so
                    // File.Move throws. The catch then stops the merge and the old folder is not
                    // deleted.
                    if (File.Exists(item) && !File.Exists(target))
                    {
                        File.Move(item, target);
                    }
                    else if (Directory.Exists(item) && !Directory.Exists(target))
                    {
                        Directory.Move(item, target);
                    }
                }

                Directory.Delete(oldFolder, recursive: true);
            }
            catch (Exception)
            {
                // Migration failures are ignored.
            }
        }

        /// <summary>
        /// The activation callback may be raised off the UI thread, so all window work is
        /// marshalled through the dispatcher. A toast is acted on only when action is viewEmail and
        /// accountId, folderPath and a uid parsing as uint are all present. For example, uid "42"
        /// passes, while "-1" or a missing key makes the click do nothing.
        /// </summary>
        private void RegisterToastActivation()
        {
            ToastNotificationManagerCompat.OnActivated += toastArgs =>
            {
                var args = ToastArguments.Parse(toastArgs.Argument);
                if (!args.TryGetValue("action", out var action) || action != "viewEmail")
                {
                    return;
                }

                if (!args.TryGetValue("accountId", out var accountId))
                {
                    return;
                }

                if (!args.TryGetValue("folderPath", out var folderPath))
                {
                    return;
                }

                if (!args.TryGetValue("uid", out var uidText) || !uint.TryParse(uidText, out var uid))
                {
                    return;
                }

                // Current can be null while the application is shutting down, in which case the
                // click is dropped.
                Current?.Dispatcher.InvokeAsync(async () =>
                {
                    var mainWindow = Current?.MainWindow;
                    // WPF sets MainWindow to the first window created, which can be the login or
                    // lock dialog. Only the MainViewModel DataContext proves that the real main
                    // window is live.
                    if (mainWindow?.DataContext is MainViewModel vm)
                    {
                        // Restored before Show and Activate, since activating a minimized window
                        // leaves it minimized.
                        if (mainWindow.WindowState == WindowState.Minimized)
                        {
                            mainWindow.WindowState = WindowState.Normal;
                        }

                        mainWindow.Show();
                        mainWindow.Activate();

                        await vm.NavigateToEmailAsync(accountId, folderPath, uid);
                        return;
                    }

                    // Cold launch via toast click: MainWindow not yet ready. Buffer the
                    // request so OnStartup can call MainViewModel.NavigateToEmailAsync once
                    // the window is wired up.
                    _pendingToastNavigation = (accountId, folderPath, uid);
                });
            };
        }

        // --- Exception and Key Handling ---
        private void SetupExceptionHandling()
        {
            CrashHandler.Install("AlveNix.WPF");
            // Marking the exception handled after reporting keeps WPF from terminating the process
            // on UI-thread exceptions.
            DispatcherUnhandledException += (s, e) =>
            {
                CrashHandler.ReportFatal("AlveNix.WPF", e.Exception, "DispatcherUnhandledException");
                e.Handled = true;
            };
            // A class handler on Window fires for every window type, including dialogs, so the
            // shortcut works in any open window.
            EventManager.RegisterClassHandler(typeof(Window), UIElement.KeyDownEvent, new KeyEventHandler(OnGlobalKeyDown));
        }

        private async void OnGlobalKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl + Shift + L -- zip the runtime logs and save somewhere the
            // user picks.
            if (e.Key == Key.L && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                // Set before the await so the key press stops routing while the export runs.
                e.Handled = true;
                await ExportDiagnosticsAsync();
            }
        }

        /// <summary>
        /// The bundle is built first and then copied to the chosen path, overwriting any file
        /// there. Cancelling the dialog leaves the bundle only at its created path. Any exception,
        /// from building, the dialog or the copy, is logged and shown.
        /// </summary>
        private async System.Threading.Tasks.Task ExportDiagnosticsAsync()
        {
            try
            {
                var logFolder = TelnoTorLogging.DefaultDesktopLogFolder(AppBranding.LocalFolderName);
                var path = await DiagnosticsBundle.CreateAsync(
                    "AlveNix.WPF",
                    logFolder,
                    new Dictionary<string, string> { ["AppName"] = "AlveNix.WPF" });

                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = Path.GetFileName(path),
                    Filter = "ZIP archive (*.zip)|*.zip",
                    Title = "Save diagnostics bundle"
                };

                if (dialog.ShowDialog() == true)
                {
                    File.Copy(path, dialog.FileName, overwrite: true);
                    MessageBox.Show(
                        "Diagnostics saved to:\n" + dialog.FileName +
                        "\n\nPlease attach this file to your support request.",
                        "Diagnostics exported",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError("Failed to export diagnostics", ex);
                MessageBox.Show("Could not export diagnostics: " + ex.Message,
                    "Export failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// SystemEvents may raise this off the UI thread; ShowAppLock marshals to the dispatcher.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Resuming from Sleep/Hibernate
            if (e.Mode == PowerModes.Resume)
            {
                ShowAppLock();
            }
        }

        /// <summary>
        /// A Windows unlock also demands the app's own lock, so an unlocked Windows session alone
        /// does not reopen the app.
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Unlocking Windows
            if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                ShowAppLock();
            }
        }

        /// <summary>
        /// Only the local lock window is used here, not Windows Hello. Dispatcher.Invoke blocks the
        /// raising thread until the modal dialog closes, and any result other than true shuts the
        /// whole app down. When resume and unlock both fire, the IsLoaded check keeps a second
        /// dialog from opening.
        /// </summary>
        private void ShowAppLock()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_currentLockScreen == null || !_currentLockScreen.IsLoaded)
                {
                    _currentLockScreen = new LockScreenWindow();
                    if (_currentLockScreen.ShowDialog() != true)
                    {
                        Application.Current.Shutdown();
                    }
                }
            });
        }

        /// <summary>
        /// A returning user passes without a dialog, even when no cached claims exist and the
        /// session is left unfilled. Otherwise the result is true only when the login dialog
        /// returns true and the view model reports success.
        /// </summary>
        private static async System.Threading.Tasks.Task<bool> EnsureSignedInAsync()
        {
            var auth = AppServices.Services.GetRequiredService<Telnotor.Identity.Client.TelnotorAuthClient>();
            if (await auth.IsAuthenticatedAsync())
            {
                // Returning user: restore identity claims from the cached
                // id_token without requiring a full re-login.
                var cachedClaims = await auth.GetCachedIdTokenClaimsAsync();
                if (cachedClaims != null)
                {
                    AppServices.Services.GetRequiredService<IdentitySession>()
                        .SetFromClaims(cachedClaims.Select(kv => new System.Security.Claims.Claim(kv.Key, kv.Value)));
                }
                return true;
            }

            var vm = AppServices.Services.GetRequiredService<LoginViewModel>();
            var view = new LoginView(vm);
            var result = view.ShowDialog();
            return result == true && vm.LoginSucceeded;
        }

        /// <summary>
        /// The message is null on success. When the portal answers, the entitlement is saved first,
        /// then unregistered or inactive users are rejected, then Blocked ones. Offline access
        /// needs at least one stored account plus a cached, non-Blocked entitlement for the current
        /// user; for example, one account with a cached ReadOnly level is let in, but none cached
        /// gives the final message.
        /// </summary>
        private static async System.Threading.Tasks.Task<(bool ok, string message)> EnsureRegisteredAsync()
        {
            var session = AppServices.Services.GetRequiredService<IdentitySession>();
            var api = AppServices.Services.GetRequiredService<AlveNix.Core.Services.PortalApiService>();
            // Optional: when it is not registered, nothing is saved and the offline fallback can
            // never succeed because cached stays null.
            var store = AppServices.Services.GetService<AlveNix.Core.Services.AccessStateStore>();

            AlveNix.Core.Services.PortalRegistrationStatus? status = null;
            try
            {
                status = await api.GetRegistrationStatusAsync();
            }
            catch (Exception)
            {
                // Fall through: status stays null and we try the cached entitlement
                // so a user who is simply offline can still get in.
            }

            if (status != null)
            {
                session.SetRegistrationStatus(status);
                var uid = session.UserId;
                if (uid != null)
                {
                    // Saved before the registration checks, so a later offline launch sees the
                    // latest level, including Blocked.
                    store?.Save(uid.Value, status.EffectiveAccessLevel, status.ReadOnlyUntil);
                }

                if (!status.IsRegistered || !status.IsActive)
                {
                    return (false, "This app is available only to users registered in the Telnotor Portal. Please contact your administrator.");
                }

                // Reads the level IdentitySession derived in SetRegistrationStatus rather than the
                // raw status.
                if (session.AccessLevel == AlveNix.Core.Services.PortalAccessLevel.Blocked)
                {
                    return (false, "Your Telnotor subscription has ended and this app is no longer available. Renew in the Telnotor Portal to restore access.");
                }

                return (true, null);
            }

            // Portal unreachable: fall back to the last cached entitlement.
            // Blocked stays locked even during a network outage.
            try
            {
                var accountManager = AppServices.Services.GetService<AlveNix.Core.Services.AccountManagerService>();
                if (accountManager != null)
                {
                    // Offline launch depends on locally stored accounts, so they are loaded here
                    // before the cached level is considered.
                    await accountManager.LoadAccountsAsync();
                    if (accountManager.Accounts != null && accountManager.Accounts.Count > 0)
                    {
                        var uid = session.UserId;
                        var cached = uid != null ? store?.Load(uid.Value) : null;
                        if (cached != null
                            && cached.Level == AlveNix.Core.Services.PortalAccessLevel.Blocked)
                        {
                            return (false, "Your Telnotor subscription has ended. Please contact your administrator or renew in the Telnotor Portal.");
                        }

                        // Cached accounts and a cached entitlement exist: allow
                        // offline launch with the cached access level.
                        if (cached != null)
                        {
                            // The session takes the cached level and read-only expiry in place of
                            // live portal data.
                            session.SetPersistedAccess(cached.Level, cached.ReadOnlyUntil);
                            return (true, null);
                        }
                    }
                }
            }
            catch
            {
                // fall through to not-registered message
            }

            return (false, "Unable to verify your Telnotor Portal registration. Please check your internet connection and try again.");
        }
    }
}
