using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Telnotor.Identity.Client;
using AlveNix.Core.AppData;
using AlveNix.Core.Briefing;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Records;
using AlveNix.Core.Security;
using AlveNix.Core.Services;
using AlveNix.Core.Support;
using AlveNix.Core.ViewModels;
using AlveNix.Desktop.Services;
using AlveNix.Desktop.Views;
using SyvaNix.Security;
using SyvaNix.ViewModels;
using AlveNix.Core.Voice;
using AlveNix.Core.enums;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AlveNix.Desktop
{
    public class App : Application
    {
        private IClassicDesktopStyleApplicationLifetime? _desktop;
        private ILoggerService? _logger;
        private AccessGuard? _accessGuard;
        private global::Avalonia.Threading.DispatcherTimer? _accessTimer;
        private global::Avalonia.Threading.DispatcherTimer? _idleLockTimer;
        private static readonly TimeSpan IdleLockAfter = TimeSpan.FromMinutes(10);
        private int _wipeStarted;
        private bool _lockShowing;
        private bool _cleaning;
        private bool _cleanedUp;

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                _desktop = desktop;
                // Explicit shutdown while dialogs, login and splash windows come and go; it
                // switches to OnMainWindowClose once the main window is shown.
                desktop.ShutdownMode = global::Avalonia.Controls.ShutdownMode.OnExplicitShutdown;
                if (OperatingSystem.IsMacOS())
                {
                    ControlClick.Register();
                }
                desktop.ShutdownRequested += async (_, e) =>
                {
                    // ShutdownRequested runs twice: the first pass cancels and cleans up, then
                    // desktop.Shutdown() raises it again and this flag lets that second pass
                    // through.
                    if (_cleanedUp) return; // second pass: allow the shutdown through
                    e.Cancel = true;        // stop the window close / Cmd+Q so we can clean up
                    // A second Cmd+Q while clean-up is still running is cancelled and ignored, so
                    // clean-up never runs twice at once.
                    if (_cleaning) return;
                    _cleaning = true;
                    await CleanUpAsync();
                    _cleanedUp = true;
                    desktop.Shutdown();
                };
                // Safety net: clean up only if shutdown arrived without our prior cancel.
                desktop.Exit += (_, _) =>
                {
                    // Reached only when shutdown bypassed the cancel in ShutdownRequested; the
                    // wait is capped at 8 seconds so exit can't hang on a stuck step.
                    if (!_cleanedUp && !_cleaning)
                    {
                        _cleaning = true;
                        Task.Run(CleanUpAsync).Wait(TimeSpan.FromSeconds(8));
                    }
                    // Set even when the wait timed out, so nothing tries to clean up again during
                    // exit.
                    _cleanedUp = true;
                    Serilog.Log.CloseAndFlush();
                };
                // Not awaited: startup runs as a fire-and-forget task, and StartAsync catches and
                // reports its own failures.
                StartAsync();
            }

            base.OnFrameworkInitializationCompleted();
        }

        private async Task StartAsync()
        {
            try
            {
                IConfigurationRoot configRoot = new ConfigurationBuilder()
                    .SetBasePath(AppContext.BaseDirectory)
                    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
                    .Build();
                AlveNix.Core.AppData.AppBranding.Configure(configRoot["AppData:FolderName"]);
                ApiEndpoints.Configure(configRoot); // One source of URLs
                AlveNix.Core.Services.Gmail.GmailAuthService.Configure(configRoot);

                // Holder password in the Keychain (no per-machine key derivation).
                SecureCredentialHelper.Protector = KeychainCredentialKey.CreateProtector();
                SecureCredentialHelper.RequireProtector = true; // No base64 wash on Mac
                if (SecureCredentialHelper.Protector == null)
                    Program.Log("[Keychain] no password protector — passwords fall back to base64");

                _accessGuard = new AccessGuard(new MacDataLocations());
                // A wipe recorded earlier but not finished is finished here, before any account
                // data is touched.
                if (_accessGuard.WipePending)
                    await _accessGuard.WipeAsync("Email", "Mac", Environment.MachineName);

                if (_accessGuard.RemovedMarkerPresent)
                {
                    // Declining quits with the removed marker still set, so the same prompt
                    // appears on the next launch.
                    if (!await MessageDialog.ShowAsync("Access removed",
                            "Your access to Telnotor has been removed by your company. Company mail and files were erased from this device.\n\nSign in as a different person?", "Sign in"))
                    {
                        Quit();
                        return;
                    }

                    _accessGuard.ClearRemovedMarker();
                }

                // The first check runs with no subject because nobody is signed in yet; it only
                // uses what AccessGuard already has on this device.
                var offlineAccessCheck = await _accessGuard.CheckAsync(null);
                if (offlineAccessCheck == AccessCheckResult.Removed)
                {
                    await WipeAndQuitAsync(null);
                    return;
                }
                // The offline limit is enforced before sign-in, so stored mail is never shown
                // after too long without a connection.
                if (offlineAccessCheck == AccessCheckResult.Unreachable && _accessGuard.IsOfflineTooLong(DateTime.UtcNow))
                {
                    await MessageDialog.ShowAsync("Connect to the internet",
                        "Connect to the internet to keep using Telnotor. For security, stored mail is hidden after 24 hours without a connection.", null);
                    Quit();
                    return;
                }

                // Runs before DesktopServices.Configure so services that read the accounts file
                // find it at its current location.
                MacPaths.MoveLegacyAccountsFile();
                DesktopServices.Configure();
                var services = DesktopServices.Services;
                Dispatcher.UIThread.UnhandledException += (_, e) =>
                    services.GetService<CrashReporter>()?.Record(e.Exception);

                _logger = services.GetRequiredService<ILoggerService>();
                _logger.LogInformation("=================================================");
                _logger.LogInformation($"Mac application starting... Version: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}");

                // Restore the chosen theme before any window shows.
                var savedTheme = AvaloniaThemeService.SavedThemeName;
                // The named theme is applied only when the theme service is the Avalonia one;
                // otherwise, or with no saved name, Light is used.
                if (!string.IsNullOrEmpty(savedTheme) && services.GetRequiredService<IThemeService>() is AvaloniaThemeService avThemes)
                    avThemes.ApplyNamed(savedTheme);
                else
                    services.GetRequiredService<IThemeService>().ApplyTheme(AppTheme.Light);

                // Non-blocking sign-in: a returning user (or a refresh token from a previous
                // session) connects straight away. Only a true full sign-in shows the window
                // and waits for result. This keeps app startup fast.
                if (!await EnsureSignedInAsync())
                {
                    _logger.LogInformation("User cancelled sign-in. Exiting.");
                    Quit();
                    return;
                }

                // Gate the app behind AlveNix registration. We're here only after
                // sign-in, so the identity is verified; check the Email product row against
                // the API. Refused only if the API explicitly says the user has no portal
                // registration or the registration is disabled; offline/API outages keep
                // the recorded access level.
                // Bind offline access to the signed-in holder before checking.
                _accessGuard.RememberSubject(services.GetRequiredService<IdentitySession>().UserId?.ToString());
                // This second check has the signed-in user id; only an explicit Removed result
                // wipes, while Offline just continues.
                if (await _accessGuard.CheckAsync(services.GetRequiredService<IdentitySession>().UserId?.ToString()) == AccessCheckResult.Removed)
                {
                    await WipeAndQuitAsync(null);
                    return;
                }

                var (isRegistered, blockReason) = await EnsureRegisteredAsync();
                if (!isRegistered)
                {
                    _logger.LogWarning($"Registration check failed: {blockReason}");
                    await MessageDialog.ShowAsync("Access restricted", blockReason ?? "Your access to AlveNix couldn't be confirmed. Please contact your administrator.");
                    Quit();
                    return;
                }

                // The app locks behind the user's Master PIN. Touch ID is tried
                // first when available; cancel or failure falls back to the PIN pad.
                bool pinSignedOut = false;
                // When the PIN file is gone but accounts exist, the user must sign in again before
                // setting a new PIN. If they already signed in during this launch, PinFileMissing
                // returns false and the normal unlock follows.
                if (PinFileMissing())
                {
                    // Mac has no TPM: a new install can leave accounts with no PIN file.
                    _logger.LogWarning("[Lock] PIN missing with accounts present — asking for a fresh sign-in before a new PIN.");
                    await MessageDialog.ShowAsync("Sign in to set your PIN",
                        "Your Master PIN is missing on this Mac. For your security, sign in to Telnotor again before choosing a new one.");
                    bool recovered = await SignInInteractivelyAsync();
                    // The lock screen runs only after a successful sign-in; a cancel at either
                    // step quits.
                    if (recovered) recovered = await LockScreenWindow.PromptAsync();
                    if (!recovered)
                    {
                        Quit();
                        return;
                    }
                    // The PIN was just set, so the unlock prompt below is skipped instead of
                    // asking a second time.
                    pinSignedOut = true;
                }

                // && binds tighter than ||: Touch ID is tried only when available, and the PIN pad
                // is shown when Touch ID is unavailable, fails or is cancelled.
                if (!pinSignedOut
                    && (MacNative.TouchIdAvailable && await MacNative.AuthenticateAsync("unlock AlveNix")
                    || await LockScreenWindow.PromptAsync()))
                {
                    // unlocked
                }
                else if (!pinSignedOut)
                {
                    Quit();
                    return;
                }

                var splashVm = new SplashViewModel();
                var splash = new SplashWindow(splashVm);
                splash.Show();

                var dataStore = services.GetRequiredService<IDataStore>();
                // The store must be initialized before the temp-file clean-up and before data
                // loading read from it.
                await dataStore.InitializeAsync();
                _ = Task.Run(() => TempMailFiles.CleanupAsync(dataStore));

                var mainViewModel = services.GetRequiredService<MainViewModel>();
                if (!string.IsNullOrEmpty(savedTheme)) mainViewModel.SelectedThemeName = savedTheme;

                // Progress<T> created on the UI thread posts each update back to that thread, so
                // the splash properties are set safely.
                var progress = new Progress<(string status, int percent)>(update =>
                {
                    splashVm.StatusText = update.status;
                    splashVm.ProgressValue = update.percent;
                });

                await mainViewModel.LoadInitialDataAsync(progress);
                // The outbox starts only after initial data is loaded, so queued mail is sent for
                // accounts that are already known.
                services.GetRequiredService<EmailOutboxService>().Start();

                // While the app is open, listen for the wake word and run
                // the voice assistant.
                var voice = services.GetRequiredService<VoiceAssistantViewModel>();
                voice.WakeChime = MacNative.Beep;
                voice.UpdateWakeListeningAsync();

                // The daily briefing is generated once, announced once, kept for retry.
                var briefing = services.GetRequiredService<BriefingViewModel>();
                briefing.RequestOpenEmail += (id, account) => mainViewModel.OpenEmailFromBriefingAsync(id, account);
                briefing.RequestOpenCalendar += () => Dispatcher.UIThread.Post(
                    () => mainViewModel.NavigateCommand.Execute("Calendar"));
                briefing.Start();

                // Job-work work cards: follow-up timers + the cross-window event service.
                services.GetRequiredService<JobWorkCardViewModel>().Start();
                var workFollowUps = services.GetRequiredService<JobWorkFollowUpService>();
                workFollowUps.Outcome += outcome => MacNative.Notify(outcome.Title, outcome.Message);

                // Dictation: register the composer's dictation factory so a compose window can ask for one.
                ComposeViewModel.DictationFactory = composer => DictationController.Create(
                    services.GetRequiredService<VoiceSessionManager>(), composer,
                    services.GetRequiredService<ITextToSpeechService>(),
                    services.GetRequiredService<IDispatcherService>(),
                    services.GetRequiredService<ILoggerService>());

                _logger.LogInformation("Data loaded. Showing main window.");

                var main = new MainWindow { DataContext = mainViewModel };
                // Add a native macOS Help menu with the in-app support windows.
                main.SetValue(NativeMenu.MenuProperty, new NativeMenu { SupportWindows.BuildHelpMenu() });
                if (_desktop != null)
                {
                    _desktop.MainWindow = main;
                    // From here, closing the main window ends the app, which raises
                    // ShutdownRequested and its clean-up.
                    _desktop.ShutdownMode = global::Avalonia.Controls.ShutdownMode.OnMainWindowClose;
                }
                main.Show();
                // The splash closes after the main window shows, so there is no moment without a
                // window to cause an unexpected exit.
                splash.Close();

                // Ask for the macOS banner permission, then keep the Dock icon in
                // step with the unread count from then on.
                MacNative.RequestNotifications();
                MacNative.OnNotificationClicked(payload => OpenFromNotificationAsync(main, mainViewModel, payload));
                // On wake, the access re-check and the lock both start without being awaited and
                // run side by side.
                MacNative.OnWake(() => { RecheckAccessAsync(main); LockAfterWakeAsync(main); });
                StartDockBadge(mainViewModel);
                HintIfNotificationsOffAsync(main);

                // Beyond the wake signal, also lock after 10 min with no
                // keyboard/mouse input.
                _idleLockTimer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
                _idleLockTimer.Tick += (_, _) =>
                {
                    if (MacNative.SystemIdleTime() >= IdleLockAfter) LockAfterWakeAsync(main);
                };
                _idleLockTimer.Start();

                // Company-wide stop as soon as the portal revokes, then a soft re-check.
                AccessRemovedSignal.Raised += () => Dispatcher.UIThread.Post(async () => await RecheckAccessAsync(main));
                _accessTimer = new global::Avalonia.Threading.DispatcherTimer { Interval = AccessGuard.CheckInterval };
                _accessTimer.Tick += async (_, _) => await RecheckAccessAsync(main);
                _accessTimer.Start();
            }
            catch (Exception ex)
            {
                // No stack in dialogs. The full trace goes to the log.
                Program.Log($"FATAL startup: {ex}");
                _logger?.LogError("Fatal Startup Error: " + ex.Message, ex);
                // Only the HResult is shown, as eight hex digits, for example 0x80004005; the
                // message and stack stay in the log.
                await MessageDialog.ShowAsync(
                    "AlveNix couldn't start",
                    "Something went wrong while starting up. Please quit and open the app again.\n\n" +
                    $"If it keeps happening, restart your Mac and contact support if that doesn't help.\n\nError code: 0x{ex.HResult:X8}");
                Quit();
            }
        }

        private void Quit() => _desktop?.Shutdown();

        /// <summary>Point at notifications-off in System Settings (discoverable, never nags).
        /// Once per install, shown only when macOS explicitly denies notifications.</summary>
        private static async Task HintIfNotificationsOffAsync(Window main)
        {
            // The flag file sits next to the log, so the hint is shown once per install even if
            // the write below fails silently.
            var flag = Path.Combine(Path.GetDirectoryName(Program.LogPath)!, "notifications-off-hint-shown");
            if (File.Exists(flag)) return;
            await Task.Delay(TimeSpan.FromSeconds(5)); // after the launch-window dance settles
            var state = MacNative.NotificationState;
            // NotificationState packs authorization in the tens digit and badge state in the units
            // digit; -1 means unknown. The hint shows only when the tens digit is 1, for example
            // 12 -> 1.
            if (state < 0 || state / 10 != 1) return;
            // The flag is written before the dialog is shown, so a crash or quit while it is open
            // doesn't bring it back.
            try { File.WriteAllText(flag, DateTime.Now.ToString("O")); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            Program.Log("[Notify] notifications are denied for the app - told the user");
            if (await MessageDialog.ShowAsync(
                    "Notifications are off",
                    "macOS is not letting AlveNix show notifications, so new mail arrives silently and the Dock icon shows no unread count.\n\n" +
                    "To turn them on: System Settings → Notifications → AlveNix Desktop → Allow notifications.",
                    "Open Settings", main))
                System.Diagnostics.Process.Start("open", "x-apple.systempreferences:com.apple.Notifications-Settings.extension");
        }

        /// <summary>Soft re-check on resume / periodically: only an explicit Portal refusal
        /// triggers company wipe. Network or Portal-API failures are treated as transient
        /// unavailability and keep the existing offline-access policy.</summary>
        private async Task RecheckAccessAsync(Window main)
        {
            var subject = DesktopServices.Services.GetService<IdentitySession>()?.UserId?.ToString();
            var result = await _accessGuard!.CheckAsync(subject);
            if (result == AccessCheckResult.Removed)
            {
                await WipeAndQuitAsync(main);
                return;
            }

            // Only Offline past the limit hides the mail; a brief outage or an API error leaves
            // the app running.
            if (result == AccessCheckResult.Unreachable && _accessGuard.IsOfflineTooLong(DateTime.UtcNow))
            {
                // The timer is stopped so another tick can't open a second dialog while this one
                // is open.
                _accessTimer?.Stop();
                main.Hide();
                await MessageDialog.ShowAsync("Connect to the internet",
                    "Connect to the internet to keep using Telnotor. For security, stored mail is hidden after 24 hours without a connection.");
                Quit();
            }
        }

        /// <summary>The company removed access: stop background work, erase what is
        /// local, then close. Runs at most once.</summary>
        private async Task WipeAndQuitAsync(Window? main)
        {
            // Revocation can arrive from the timer, the wake handler and the signal together; the
            // atomic exchange lets only the first caller go on.
            if (Interlocked.Exchange(ref _wipeStarted, 1) == 1) return;
            _accessTimer?.Stop();
            _logger?.LogWarning("[Spec044] Access removed by the company — erasing local data.");
            try
            {
                var services = DesktopServices.Services;
                if (services != null)
                {
                    var outbox = services.GetService<EmailOutboxService>();
                    // Outbox and sync are stopped before the wipe so they don't write mail back
                    // into folders that are being erased.
                    if (outbox != null) await outbox.StopAsync();
                    var sync = services.GetService<BackgroundSyncService>();
                    if (sync != null) await sync.StopAsync();
                }
            }
            catch (Exception ex) { Program.Log("[Spec044] stopping services failed: " + ex.GetType().Name); }

            // The window is hidden before the erase so no company data stays visible while it
            // runs.
            main?.Hide();
            await _accessGuard!.WipeAsync("Email", "Mac", Environment.MachineName);
            await MessageDialog.ShowAsync("Access removed",
                "Your access to Telnotor has been removed by your company. Company mail and files were erased from this device.");
            Quit();
        }

        /// <summary>A notification was clicked: bring the app and that email
        /// forward. A payload that can't be read just opens the app.</summary>
        private static async Task OpenFromNotificationAsync(Window main, MainViewModel vm, string payload)
        {
            NewMailPayload? p = null;
            // A payload that is not valid JSON leaves p null and just brings the app forward.
            try { p = System.Text.Json.JsonSerializer.Deserialize<NewMailPayload>(payload); }
            catch (System.Text.Json.JsonException) { }

            main.Show();
            // Show alone does not restore a minimized window, so its state is reset before
            // Activate.
            if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
            main.Activate();
            if (p != null)
                await vm.NavigateToEmailAsync(p.AccountId, p.FolderPath, p.Uid);
        }

        /// <summary>Lock on wake or after idle: hide the window, re-authenticate
        /// via Touch ID or the PIN pad, then show it again. A failed unlock quits.</summary>
        private async Task LockAfterWakeAsync(Window main)
        {
            // Wake and the idle timer can both fire; only one lock screen is shown at a time.
            if (_lockShowing) return;
            _lockShowing = true;
            try
            {
                // A window that was hidden before the lock, for example during a dialog, stays
                // hidden after unlock.
                bool wasVisible = main.IsVisible;
                main.Hide();

                if (PinFileMissing())
                {
                    _logger?.LogWarning("[Lock] PIN missing at re-lock — signing out.");
                    try
                    {
                        // A failure to clear tokens is ignored; the user is still told they are
                        // signed out, and the app quits.
                        await new FileTokenStore().ClearAsync(CancellationToken.None);
                    }
                    catch { }
                    await MessageDialog.ShowAsync("Signed out",
                        "Your Master PIN is missing on this Mac, so you've been signed out. Open AlveNix and sign in to choose a new PIN.");
                    Quit();
                    return;
                }

                if ((MacNative.TouchIdAvailable && await MacNative.AuthenticateAsync("unlock AlveNix"))
                    || await LockScreenWindow.PromptAsync())
                {
                    if (wasVisible)
                    {
                        main.Show();
                        main.Activate();
                    }
                }
                else Quit();
            }
            finally { _lockShowing = false; }
        }

        /// <summary>Dock badge + notification permission state: count the Inbox-role
        /// folders' unread, refresh every 15 s.</summary>
        private static void StartDockBadge(MainViewModel vm)
        {
            // -1 and -2 never occur as real values (an unread count is at least 0, state is at
            // least -1), so the first tick always logs.
            int lastUnread = -1, lastState = -2;  // log on first tick and on any change
            void Refresh(object? s, EventArgs e)
            {
                int unread = vm.FolderListVM.AccountNodes
                    .Where(a => !AlveNix.Core.Models.UnifiedInbox.Is(a.AccountId))
                    .SelectMany(a => a.Folders)
                    .Where(f => string.Equals(f.Name, "Inbox", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(f.Path, "INBOX", StringComparison.OrdinalIgnoreCase))
                    .Sum(f => f.UnreadCount);
                // A badge of null clears it. Counts above 999 are capped, for example 1500 ->
                // "999+".
                MacNative.SetDockBadge(unread > 0 ? (unread > 999 ? "999+" : unread.ToString()) : null);

                // Diagnostics: log transitions, not every tick.
                int state = MacNative.NotificationState;
                if (unread != lastUnread || state != lastState)
                {
                    lastUnread = unread;
                    lastState = state;
                    // Units digit: 1 means badges off, 2 means on, anything else is n/a; for
                    // example 12 logs auth 1, badges on.
                    Program.Log($"[Dock] unread {unread}; notifications auth {(state < 0 ? "?" : (state / 10).ToString())}, badges {(state < 0 ? "?" : (state % 10) switch { 1 => "OFF", 2 => "on", _ => "n/a" })}");
                }
            }
            var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            timer.Tick += Refresh;
            timer.Start();
            // Called once right away so the badge is correct without waiting 15 seconds for the
            // first tick.
            Refresh(null, EventArgs.Empty);
        }

        private async Task CleanUpAsync()
        {
            if (DesktopServices.Services != null)
            {
                _logger?.LogInformation("Application Exiting...");
                var sync = DesktopServices.Services.GetService<BackgroundSyncService>();
                // Bounded: a wedged IMAP/DB call must never hang the app on exit.
                if (sync != null) await RunBoundedAsync(() => sync.DisposeAsync().AsTask());

                // Held undo-send messages are released before the outbox stops, so they are handed
                // over instead of being lost.
                try { DesktopServices.Services.GetService<UndoSendService>()?.ReleaseAllNow(); } catch { }
                var outbox = DesktopServices.Services.GetService<EmailOutboxService>();
                if (outbox != null) await RunBoundedAsync(() => outbox.StopAsync());

                var dataStore = DesktopServices.Services.GetService<IDataStore>();
                if (dataStore != null) await RunBoundedAsync(() => TempMailFiles.CleanupAsync(dataStore));

                var vm = DesktopServices.Services.GetService<MainViewModel>();
                if (vm != null) await RunBoundedAsync(() => vm.ShutdownAsync());

                // The always-on wake-word mic must not stay hot after the app
                // exits — stop the loop and dispose the voice activity detector explicitly,
                // don't rely on process death.
                var wake = DesktopServices.Services.GetService<WakeWordMonitor>();
                // Stop is bounded like the other steps, but Dispose runs afterwards anyway, so the
                // mic is released even if stopping timed out.
                if (wake != null) await RunBoundedAsync(() => wake.StopAsync());
                try { wake?.Dispose(); } catch { }
                try { (DesktopServices.Services.GetService<IVoiceActivityDetector>() as IDisposable)?.Dispose(); } catch { }

                _logger?.LogInformation("Application exit clean-up finished");
            }
        }

        // Runs one clean-up step, giving up on it after 5 seconds.
        internal static async Task RunBoundedAsync(Func<Task> step)
        {
            if (step == null) return;
            try
            {
                // WhenAny does not cancel the step: after 5 seconds it keeps running in the
                // background, and its later faults go unobserved.
                await Task.WhenAny(step(), Task.Delay(TimeSpan.FromSeconds(5)));
            }
            catch { /* best-effort during shutdown */ }
        }


        /// <summary>
        /// Non-blocking sign-in. Tries the cached account first and hydrates
        /// IdentitySession from the cached id_token claims so login-aware services can
        /// start immediately. Only if no account is cached (brand-new install/profile) do we
        /// show the LoginWindow and wait for a real result.
        /// </summary>
        private static async Task<bool> EnsureSignedInAsync()
        {
            var services = DesktopServices.Services;
            var auth = services.GetRequiredService<TelnotorAuthClient>();

            if (await auth.IsAuthenticatedAsync())
            {
                // Fast path: a user already has cached tokens — populate the session
                // from cached id_token claims so login-aware services can use
                // IdentitySession.UserId right away.
                var cachedClaims = await auth.GetCachedIdTokenClaimsAsync();
                // With no cached claims the app still counts as signed in, but UserId stays empty
                // until it is set elsewhere.
                if (cachedClaims != null)
                    services.GetRequiredService<IdentitySession>()
                        .SetFromClaims(cachedClaims.Select(kv => new System.Security.Claims.Claim(kv.Key, kv.Value)));

                return true;
            }

            // No cached account → a genuine first run (or post sign-out). Show the full
            // sign-in UI and wait for a real result.
            return await SignInInteractivelyAsync();
        }

        /// <summary>Shows the login window and awaits its outcome.</summary>
        private static async Task<bool> SignInInteractivelyAsync()
        {
            var services = DesktopServices.Services;
            bool result = await LoginWindow.ShowAsync(
                services.GetRequiredService<AlveNix.Core.ViewModels.LoginViewModel>());
            // This flag lets PinFileMissing allow PIN setup without asking for another sign-in.
            if (result) services.GetRequiredService<IdentitySession>().SignedInThisLaunch = true;
            return result;
        }

        /// <summary>No PIN file while accounts exist (Mac has no TPM):
        /// sign in and set a Keychain PIN before locking — never the Windows setup dialog.</summary>
        private static bool PinFileMissing() =>
            AlveNix.Core.Security.PinLock.MustSignInAgainToSetPin(
                SyvaNix.Security.PinSecurityManager.HasPin(),
                DesktopServices.Services.GetRequiredService<AccountManagerService>().HasSavedAccounts(),
                DesktopServices.Services.GetRequiredService<IdentitySession>().SignedInThisLaunch);


        /// <summary>
        /// Makes sure the signed-in user has the AlveNix product. Uses
        /// the verified sign-in session.
        /// Returns (true, _) when the product row is active, or (false, reason) when
        /// the API explicitly says the account is not allowed.
        /// </summary>
        private static async Task<(bool ok, string? reason)> EnsureRegisteredAsync()
        {
            var services = DesktopServices.Services;
            var session = services.GetRequiredService<IdentitySession>();
            var api = services.GetRequiredService<PortalApiService>();

            // Returns null status on network/API errors — only explicit refusals block access.
            PortalRegistrationStatus? status = null;
            try { status = await api.GetRegistrationStatusAsync(); }
            catch (Exception ex) { Program.Log("[App] Registration check exception: " + ex.GetType().Name); }

            var accessStore = services.GetService<AccessStateStore>();
            if (status != null)
            {
                session.SetRegistrationStatus(status);
                // Access is saved only with a known user id, so a later offline launch loads the
                // level for the same holder.
                if (session.UserId is { } sid)
                    accessStore?.Save(sid, status.EffectiveAccessLevel, status.ReadOnlyUntil);
            }

            // An explicit HTTP refusal gives a null status and is allowed through read-only; only
            // a missing or disabled registration below blocks.
            if (status == null && api.LastRegistrationWasRefused)
            {
                AccessRecheckService.ApplyRefusal(session, api.LastRegistrationHttpStatus);
                Program.Log($"[App] Registration check refused (HTTP {api.LastRegistrationHttpStatus}); proceeding read-only.");
                return (true, null);
            }

            if (status == null)
            {
                // API unreachable — trust the recorded access when accounts exist on this
                // device; otherwise access can't be verified.
                try
                {
                    var am = services.GetService<AccountManagerService>();
                    if (am != null)
                    {
                        await am.LoadAccountsAsync();
                        // Falling back to the recorded access needs at least one account already
                        // saved on this Mac; a new install can't be verified offline.
                        if (am.Accounts != null && am.Accounts.Count > 0)
                        {
                            var persisted = session.UserId is { } sid
                                ? accessStore?.Load(sid)
                                : null;
                            // A recorded Blocked level blocks offline; with nothing recorded
                            // the level defaults to Full.
                            if (persisted != null && persisted.Level == PortalAccessLevel.Blocked)
                                return (false, "Your Telnotor subscription has ended. Please contact your administrator or renew in the Telnotor Portal.");
                            session.SetPersistedAccess(persisted?.Level ?? PortalAccessLevel.Full, persisted?.ReadOnlyUntil);
                            return (true, null);
                        }
                    }
                }
                catch { }

                return (false, "Unable to verify your Telnotor Portal registration. Please check your internet connection and try again.");
            }

            if (!status.IsRegistered || !status.IsActive)
                return (false, "This app is available only to users registered in the Telnotor Portal. Please contact your administrator.");

            if (session.AccessLevel == PortalAccessLevel.Blocked)
                return (false, "Your Telnotor subscription has ended and this app is no longer available. Renew in the Telnotor Portal to restore access.");

            return (true, null);
        }
    }
}
