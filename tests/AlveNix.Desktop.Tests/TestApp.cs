using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(AlveNix.Desktop.Tests.TestApp))]
// The tests share the program's static state (DesktopServices, the per-user folders): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlveNix.Desktop.Tests;

/// <summary>
/// The desktop program's App on Avalonia's headless platform, and this machine's stand-ins for what
/// a Mac offers: the system browser (stubs/browser) and the Keychain (stubs/keychain). Every per-user
/// folder points at a fresh temporary home for the run.
/// </summary>
public static class TestApp
{
    public static readonly string RepoRoot = FindRepoRoot();
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "alvenix-desktop-tests-" + Environment.ProcessId);

    // Each test gets its own App (the headless default, one App and dispatcher per test); no
    // lifetime, so App's start path stays off unless a test starts it (AppStartTests).
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [ModuleInitializer]
    internal static void Init()
    {
        UseHome(Home);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs", "browser") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("ALVENIX_SECURITY_COMMAND", Path.Combine(RepoRoot, "stubs", "keychain", "security"));
        Environment.SetEnvironmentVariable("BROWSER_STANDIN_LOG", Path.Combine(Home, "browser.log"));

        // The mail stand-in's STARTTLS certificate, trusted as stubs/mailserver/start.sh trusts it for its user.
        var cert = Path.Combine(Environment.GetEnvironmentVariable("MAIL_STATE") ?? "/tmp/alvenix-mail", "cert.pem");
        if (File.Exists(cert))
        {
            using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            roots.Open(OpenFlags.ReadWrite);
            roots.Add(X509CertificateLoader.LoadCertificateFromFile(cert));
        }
    }

    /// <summary>Points HOME and the XDG folders at <paramref name="home"/> and creates the folders
    /// Program.Main creates before the app starts.</summary>
    public static void UseHome(string home)
    {
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(home, "Library", "Logs", "AlveNix Desktop"));
    }

    private static string FindRepoRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "AlveNix.sln"))) return dir.FullName;
        throw new InvalidOperationException("AlveNix.sln not found above " + AppContext.BaseDirectory);
    }

    // ---- looking at what a window shows ---------------------------------------------------------

    /// <summary>Runs the queued UI work (bindings, layout) and waits until <paramref name="done"/>
    /// holds, up to <paramref name="seconds"/>.</summary>
    public static async Task WaitUntil(Func<bool> done, string what, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            if (done()) return;
            if (DateTime.UtcNow > until) Assert.Fail("Timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    /// <summary>The texts shown in a control and everything under it that is visible on screen.</summary>
    public static List<string> Texts(Visual root)
    {
        Dispatcher.UIThread.RunJobs();
        var texts = new List<string>();
        foreach (var v in root.GetSelfAndVisualDescendants())
        {
            if (!v.IsEffectivelyVisible) continue;
            var text = v switch { TextBlock t => t.Text, TextBox b => b.Text, _ => null };
            if (!string.IsNullOrEmpty(text)) texts.Add(text);
        }
        return texts;
    }

    public static void Shows(Visual root, string text) =>
        Assert.True(!string.IsNullOrEmpty(text) && Texts(root).Any(t => t.Contains(text)),
            $"'{text}' not shown in {root.GetType().Name}: " + string.Join(" | ", Texts(root)));

    public static T Find<T>(Visual root, Func<T, bool>? match = null) where T : Visual =>
        root.GetVisualDescendants().OfType<T>().FirstOrDefault(c => match?.Invoke(c) ?? true)
        ?? throw new Xunit.Sdk.XunitException($"No {typeof(T).Name} found in {root.GetType().Name}");

    public static void Click(Button button) => button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

    /// <summary>Notes every window opened while it is not disposed, in order (Window.WindowOpenedEvent).</summary>
    public sealed class OpenedWindows : IDisposable
    {
        private readonly IDisposable _handler;
        public List<Window> All { get; } = [];
        public OpenedWindows() => _handler = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => All.Add((Window)s!));

        /// <summary>Waits for the first open window of type T.</summary>
        public async Task<T> Wait<T>(Func<T, bool>? match = null) where T : Window
        {
            await WaitUntil(() => All.OfType<T>().Any(w => w.IsVisible && (match?.Invoke(w) ?? true)), typeof(T).Name + " to open");
            return All.OfType<T>().Last(w => w.IsVisible && (match?.Invoke(w) ?? true));
        }

        /// <summary>The open windows and what they show, for a failure message.</summary>
        public string Describe() => string.Join(" || ", All.Where(w => w.IsVisible)
            .Select(w => w.GetType().Name + ": " + string.Join(" | ", Texts(w))));

        public void Dispose()
        {
            _handler.Dispose();
            foreach (var w in All.Where(w => w.IsVisible).Reverse()) w.Close();
        }
    }
}
