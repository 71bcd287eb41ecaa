using System.Net.Http.Json;
using AlveNix.Desktop.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using SyvaNix.ViewModels;
using Xunit;
using static AlveNix.Desktop.Tests.TestApp;

namespace AlveNix.Desktop.Tests;

/// <summary>
/// The program's start, as a new user on this machine meets it: App runs its start path
/// (App.StartAsync) on the headless platform with the stand-ins for the company's servers, the sign-in
/// service, the system browser and the Keychain.
/// </summary>
public class AppStartTests
{
    [AvaloniaFact]
    public async Task NewUser_SignsIn_SetsAPin_AndReachesTheMainWindow_ReadOnly()
    {
        // A fresh home: no tokens, no PIN, no accounts.
        var home = Path.Combine(Home, "start-" + Guid.NewGuid().ToString("N")[..8]);
        UseHome(home);
        var browserLog = Path.Combine(home, "browser.log");
        Environment.SetEnvironmentVariable("BROWSER_STANDIN_LOG", browserLog);
        // The stand-in's billing answer as it starts (unpaid); other tests may have made it Full.
        using (var http = new HttpClient())
            (await http.PostAsJsonAsync("http://127.0.0.1:5080/_test/access-level", new { level = "ReadOnly" })).EnsureSuccessStatusCode();
        using var opened = new OpenedWindows();
        try
        {
            // As Program.Main starts it (BuildAvaloniaApp().StartWithClassicDesktopLifetime), on the
            // headless platform: the lifetime is set up and App.OnFrameworkInitializationCompleted
            // starts App.StartAsync; this test's dispatcher runs it.
            var app = AppBuilder.Configure<App>()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions())
                .UseHarfBuzz()
                .SetupWithClassicDesktopLifetime([]);
            var desktop = (IClassicDesktopStyleApplicationLifetime)app.Instance!.ApplicationLifetime!;

            // Sign-in: the button opens the sign-in page in the "system browser", which comes back
            // to the app's loopback listener.
            var login = await opened.Wait<LoginWindow>();
            Click(Find<Button>(login, b => b.Content as string == "Sign in with browser"));

            // The Master PIN: a new user sets one, typed into both boxes, then Save.
            var pinWindow = await opened.Wait<LockScreenWindow>();
            Assert.False(login.IsVisible);
            Assert.Contains("open http://127.0.0.1:5090/connect/authorize", File.ReadAllText(browserLog));
            Shows(pinWindow, "Set Master PIN");
            var boxes = pinWindow.GetVisualDescendants().OfType<TextBox>().ToList();
            Assert.Equal(2, boxes.Count);
            boxes[0].Focus();
            pinWindow.KeyTextInput("2468");
            Assert.True(boxes[1].IsFocused, "the confirm box takes over after four digits");
            pinWindow.KeyTextInput("2468");
            Click(Find<Button>(pinWindow, b => b.Content as string == "Save PIN"));

            // The splash while the data loads, then the main window.
            await WaitUntil(() => desktop.MainWindow is { IsVisible: true }, "the main window: " + opened.Describe(), 90);
            var splash = Assert.Single(opened.All.OfType<SplashWindow>());
            Assert.False(splash.IsVisible);
            Assert.False(pinWindow.IsVisible);
            Assert.True(SyvaNix.Security.PinSecurityManager.HasPin());

            var main = Assert.IsType<MainWindow>(desktop.MainWindow);
            var vm = Assert.IsType<MainViewModel>(main.DataContext);
            Assert.Equal(ShutdownMode.OnMainWindowClose, desktop.ShutdownMode);
            // No account yet: Settings, where one is added.
            await WaitUntil(() => main.GetVisualDescendants().OfType<SettingsView>().Any(), "Settings on the main window");
            // The stand-in's registration answer is unpaid: read-only, with its banner.
            Assert.True(vm.ShowReadOnlyBanner);
            Assert.False(string.IsNullOrEmpty(vm.ReadOnlyBannerText));
            Shows(main, vm.ReadOnlyBannerText);

            // Closing the main window ends the app after its clean-up.
            main.Close();
            await WaitUntil(() => !main.IsVisible && desktop.Windows.Count == 0, "the app to close");
        }
        finally
        {
            UseHome(Home);
            Environment.SetEnvironmentVariable("BROWSER_STANDIN_LOG", Path.Combine(Home, "browser.log"));
        }
    }
}
