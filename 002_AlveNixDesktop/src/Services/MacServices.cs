using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using AlveNix.Core.enums;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Security;
using AlveNix.Core.Voice;
using Microsoft.Extensions.DependencyInjection;

namespace AlveNix.Desktop.Services;

/// <summary>
/// Swaps the visual theme at run time. Every control binds to a named brush rather than a literal
/// colour, which means a theme is nothing more than a set of brush values. Loading the theme file and
/// overwriting the brushes in place keeps the theme as something a reader can actually see.
/// </summary>
public sealed class AvaloniaThemeService : IThemeService
{
    private AppTheme _current;
    private static readonly Regex BrushEntry =
        new(@"<SolidColorBrush\s+x:Key=""(?<key>[A-Za-z]+)""\s+Color=""(?<color>#[0-9A-Fa-f]{6,8})""",
            RegexOptions.Compiled);

    public static readonly string[] MacThemes = ["Aurora", "Graphite", "Emerald", "Rose", "Midnight"];

    private static string ThemeFile => Path.Combine(MacPaths.AppData, "theme.txt");

    /// <summary>
    /// The theme the person last chose. It is deliberately not the account snapshot - the theme has
    /// to be known before any account has been decrypted, because the loading screen is already
    /// wearing it.
    /// </summary>
    public static string? SavedThemeName
    {
        // A missing or unreadable file gives null, so the caller picks a default instead of
        // failing at startup.
        get { try { return File.Exists(ThemeFile) ? File.ReadAllText(ThemeFile).Trim() : null; } catch { return null; } }
    }

    public void ApplyTheme(AppTheme theme)
    {
        _current = theme;
        ApplyNamed(theme.ToString());
    }

    public void ApplyNamed(string name)
    {
        if (Application.Current is not { } app)
            return;
        // If the same key appears twice in a theme file, ToDictionary throws. Each brush key must
        // therefore appear only once per theme.
        var values = Load(name).ToDictionary(v => v.Key, v => v.Color);
        // An unknown or empty theme changes nothing and is not saved. The previous brushes and the
        // saved name stay as they were.
        if (values.Count == 0)
            return;

        // The editable fields now read the input-field brushes, and the theme may carry its own
        // values for them. Without this only the buttons followed the theme.
        foreach (var (key, color) in values)
            app.Resources[key] = new SolidColorBrush(Color.Parse(color));

        // Themes that do not carry a canvas value take the sidebar's; the Aurora default is only
        // the last fallback.
        var canvas = values.GetValueOrDefault("CanvasBrush", values.GetValueOrDefault("SidebarBackgroundBrush", "#F6F8FC"));
        app.Resources["CanvasBrush"] = new SolidColorBrush(Color.Parse(canvas));

        // Primary carries the accent on its own, and that accent is dark everywhere except Aurora -
        // so any control still on Primary painted a near-black button over a dark background.
        if (values.TryGetValue("ThemePrimaryBrush", out var primary))
        {
            var dark = Color.Parse(primary);
            var hover = Color.Parse(values.GetValueOrDefault("ThemePrimaryHoverBrush", primary));
            var end = Color.Parse(values.GetValueOrDefault("AccentGradientEndBrush",
                values.GetValueOrDefault("ThemePrimaryPressedBrush", primary)));
            app.Resources["MaterialPrimaryMidBrush"] = new SolidColorBrush(dark);
            app.Resources["MaterialPrimaryLightBrush"] = new SolidColorBrush(hover);
            app.Resources["MaterialPrimaryDarkBrush"] =
                new SolidColorBrush(Color.Parse(values.GetValueOrDefault("ThemePrimaryPressedBrush", primary)));
            app.Resources["MaterialSecondaryMidBrush"] = new SolidColorBrush(dark);

            // The selection fill and the big action buttons read different resources again, so they
            // too stayed the Aurora colour until something asked them to look twice.
            app.Resources["AccentSoftBrush"] =
                new SolidColorBrush(Color.FromArgb(0x1f, dark.R, dark.G, dark.B));
            app.Resources["AccentGradientBrush"] = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(dark, 0), new GradientStop(end, 1) },
            };

            // Text sitting on a primary button sat on the wrong side of it in Aurora as well -
            // the theme took a white-on colour from the base scheme and never replaced it.
            var luminance = (0.299 * dark.R + 0.587 * dark.G + 0.114 * dark.B) / 255.0;
            app.Resources["OnPrimaryBrush"] = new SolidColorBrush(luminance > 0.6 ? Color.Parse("#202124") : Colors.White);
        }

        // The whole window, not just its background: every panel is the table surface, so the
        // surface decides whether the theme is a light or a dark one.
        var surface = Color.Parse(values.GetValueOrDefault("SurfaceBrush", "#FFFFFF"));
        // Uses the same weights. A #FFFFFF surface gives 1.0, which means Light, while #202124
        // gives about 0.13, which means Dark.
        var luma = (0.299 * surface.R + 0.587 * surface.G + 0.114 * surface.B) / 255.0;

        // What the brushes do not reach follows the real light/dark variant, so a deep theme keeps its surface.
        app.RequestedThemeVariant = luma < 0.5 ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;

        // The name is saved only after the brushes are applied, so a theme that loads nothing is
        // never remembered.
        try { File.WriteAllText(ThemeFile, name); } catch { /* not worth failing a theme change over */ }
    }

    private static IEnumerable<(string Key, string Color)> Load(string theme)
    {
        var asm = typeof(AvaloniaThemeService).Assembly;
        // The resource name is built as "Theme.<name>Theme", so a theme name must match its
        // embedded resource exactly, including case.
        var path = $"Theme.{theme}Theme";
        var stream = asm.GetManifestResourceStream(path);
        if (stream is null)
        {
            Program.Log($"[Theme] {path} not found");
            yield break;
        }
        using (stream)
        using (var reader = new StreamReader(stream))
        {
            // Only 6- or 8-digit hex SolidColorBrush entries whose attributes appear in
            // key-then-colour order are picked up. Other entries are ignored without any warning.
            foreach (Match m in BrushEntry.Matches(reader.ReadToEnd()))
                yield return (m.Groups["key"].Value, m.Groups["color"].Value);
        }
    }

    public AppTheme GetCurrentTheme() => _current;
}

/// <summary>
/// The session is the desktop's own business: it keeps the signed-in account so the next launch need
/// not wait for the identity layer, and on macOS it goes into the owner-only file in the app's data
/// folder.
/// </summary>
public sealed class FileTokenStore : Telnotor.Identity.Client.ITokenStore
{
    private static string FilePath => Path.Combine(MacPaths.AppData, "tokens.json");

    public async Task<Telnotor.Identity.Client.TokenBundle?> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Telnotor.Identity.Client.TokenBundle>(await File.ReadAllTextAsync(FilePath, ct))
                : null;
        }
        catch
        {
            // A corrupt or unreadable file reads as "not signed in" rather than an error.
            return null;
        }
    }

    public Task SaveAsync(Telnotor.Identity.Client.TokenBundle tokens, CancellationToken ct = default)
        => MacPaths.WritePrivateAsync(FilePath, JsonSerializer.Serialize(tokens));

    public Task ClearAsync(CancellationToken ct = default)
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
        return Task.CompletedTask;
    }
}

/// <summary>
/// The mail database's key, and the password key behind it, live in the user's login Keychain.
///
/// A file is the same threat model for every party on the machine - if anything running as the
/// user can read the directory, it can read the key and the ciphertext it came with. The Keychain
/// is what answers "who may hand this back".
/// </summary>
public static class KeychainCredentialKey
{
    private const string Service = "com.prinolor.alvenix.desktop";
    private const string Account = "account-password-key";
    private const string CacheKeyAccount = "mail-cache-key";

    // security(1); off macOS only a stand-in named by ALVENIX_SECURITY_COMMAND (stubs/keychain/security) reaches a Keychain.
    private static readonly string? SecurityCommand = OperatingSystem.IsMacOS() ? "/usr/bin/security"
        : Environment.GetEnvironmentVariable("ALVENIX_SECURITY_COMMAND") is { Length: > 0 } c && File.Exists(c) ? c : null;

    /// <summary>
    /// Returns the protector to use, or <c>null</c> when the Keychain cannot be reached.
    /// Creating the key when none exists is deliberately here and nowhere else - a second
    /// caller would be a second generation path.
    /// </summary>
    public static ICredentialProtector? CreateProtector()
    {
        if (SecurityCommand is null)
            return null;
        try
        {
            var existing = Run("find-generic-password", "-s", Service, "-a", Account, "-w");
            if (existing.Code == 0 && TryKey(existing.Output, out var loaded))
            {
                // Only a key that decodes from base64 to exactly 32 bytes is reused. Anything else
                // falls through, and a fresh key replaces the stored one.
                TightenOnce(Account, "AlveNix", existing.Output.Trim());
                return new AesGcmCredentialProtector(loaded);
            }

            // 32 random bytes is the key length TryKey accepts when the key is loaded back, so
            // both sides must change together.
            var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            if (!Store(Account, "AlveNix", Convert.ToBase64String(bytes)))
            {
                Program.Log("[Keychain] could not store the password key");
                return null;
            }
            return new AesGcmCredentialProtector(bytes);
        }
        catch (Exception ex)
        {
            Program.Log($"[Keychain] unavailable: {ex.GetType().Name}");
            return null;
        }
    }

    public static void Delete()
    {
        if (SecurityCommand is null)
            return;
        try
        {
            // Both items are deleted separately. The exit codes are ignored, so an item that is
            // already absent does not stop the other deletion.
            Run("delete-generic-password", "-s", Service, "-a", Account);
            Run("delete-generic-password", "-s", Service, "-a", CacheKeyAccount);
        }
        catch (Exception ex) { Program.Log($"[Keychain] delete failed: {ex.GetType().Name}"); }
    }

    /// <summary>The mail database's SQLCipher key, or null when it is not there yet.</summary>
    internal static string? LoadCacheKey()
    {
        if (SecurityCommand is null)
            return null;
        try
        {
            var read = Run("find-generic-password", "-s", Service, "-a", CacheKeyAccount, "-w");
            // Whitespace-only output counts as "no key yet", the same as a failed lookup.
            if (read.Code != 0 || string.IsNullOrWhiteSpace(read.Output))
                return null;
            TightenOnce(CacheKeyAccount, "AlveNix cache", read.Output.Trim());
            return read.Output.Trim();
        }
        catch (Exception ex)
        {
            Program.Log($"[Keychain] cache key read failed: {ex.GetType().Name}");
            return null;
        }
    }

    internal static bool SaveCacheKey(string key)
    {
        if (SecurityCommand is null)
            return false;
        try
        {
            var stored = Store(CacheKeyAccount, "AlveNix cache", key);
            if (!stored)
                Program.Log("[Keychain] could not store the cache key");
            return stored;
        }
        catch (Exception ex)
        {
            Program.Log($"[Keychain] cache key store failed: {ex.GetType().Name}");
            return false;
        }
    }

    // security(1) rather than Security.framework. The managed route would add an interop
    // surface for one write the platform will make once.
    //
    // Never -A: that grants every application on the machine. Every attempt READS THE ITEM BACK.
    private static bool Store(string account, string label, string secret)
    {
        try
        {
            // Best effort: a key that is about to be replaced must not be a way to fail to replace it.
            Run("delete-generic-password", "-s", Service, "-a", account);
        }
        catch { /* there was no item - which is the case when this is the first launch */ }

        // Tries the command that keeps the secret off the process arguments first. The argument
        // form is tried only when the item cannot be read back.
        if (StoreViaStdin(account, label, secret) && ReadsBack(account, secret))
            return true;

        Program.Log("[Keychain] stdin store did not take; using the argument form");
        var viaArgs = Run("add-generic-password", "-s", Service, "-a", account, "-l", label, "-U", "-w", secret);
        if (viaArgs.Code == 0 && ReadsBack(account, secret))
            return true;

        Program.Log("[Keychain] writing the item once more");
        // Last resort, still without -A, so the item is not left missing; when it does not read
        // back either, the store fails.
        Run("add-generic-password", "-s", Service, "-a", account, "-l", label, "-U", "-w", secret);
        return ReadsBack(account, secret);
    }

    /// <summary>
    /// Sends one add/replace command to security's interactive prompt over its standard input, and
    /// nothing else. Values that would break the prompt's quoting are refused, so the caller falls
    /// back to the argument form.
    /// </summary>
    private static bool StoreViaStdin(string account, string label, string secret)
    {
        // Refused, so the caller takes the argument form.
        if (secret.IndexOfAny(['"', '\\', '\n', '\r']) >= 0)
            return false;          // base64 never, but the caller passes free text too
        var start = new ProcessStartInfo(SecurityCommand!)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        start.ArgumentList.Add("-i");
        using var process = Process.Start(start)!;
        // Interactive mode reads the command from standard input, so the secret never reaches the
        // process arguments. The caller's quote check keeps the value inside the double quotes.
        process.StandardInput.WriteLine($"add-generic-password -s \"{Service}\" -a \"{account}\" -l \"{label}\" -U -w \"{secret}\"");
        process.StandardInput.WriteLine("quit");
        process.StandardInput.Close();
        process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();          // drained, not parsed: its wording is not a contract
        process.WaitForExit(10_000);
        // Only says the process ended within ten seconds, not that the item was written. That is
        // why Store always checks with ReadsBack before it trusts this result.
        return process.HasExited;
    }

    /// <summary>
    /// The one question a store is asked. security's exit code for a refused entry is not a
    /// dependable thing to read.
    /// </summary>
    private static bool ReadsBack(string account, string secret)
    {
        var read = Run("find-generic-password", "-s", Service, "-a", account, "-w");
        return read.Code == 0 && string.Equals(read.Output.Trim(), secret, StringComparison.Ordinal);
    }

    private static void TightenOnce(string account, string label, string secret)
    {
        // There is one marker per account, so the password key and the cache key are each
        // rewritten once, independently.
        var marker = Path.Combine(MacPaths.AppData, ".keychain-" + account + "-v2");
        if (File.Exists(marker))
            return;
        try
        {
            // Store deletes the item and writes it again under the current access rules. The
            // marker is written only when that succeeds, so a failed attempt is retried on a later
            // launch.
            if (Store(account, label, secret))
                File.WriteAllText(marker, DateTime.UtcNow.ToString("o"));
        }
        catch (Exception ex)
        {
            Program.Log($"[Keychain] tighten failed: {ex.GetType().Name}");
        }
    }

    private static bool TryKey(string text, out byte[] key)
    {
        key = Array.Empty<byte>();
        try { key = Convert.FromBase64String(text.Trim()); }
        catch (FormatException) { return false; }
        // Decoding alone is not enough: only a 32-byte key counts. A different length makes
        // CreateProtector generate a new key.
        return key.Length == 32;
    }

    private static (int Code, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo(SecurityCommand!) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        // Drained before the exit is waited on; a command that fills the pipe otherwise waits
        // forever on it.
        var output = p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        // Waits at most ten seconds. A process that is still running is reported with the -1 code
        // below.
        p.WaitForExit(10_000);
        // -1 stands for a process that did not exit within ten seconds. Callers treat any code
        // other than 0 as a failure.
        return (p.HasExited ? p.ExitCode : -1, output);
    }
}

// The microphone: the Cocoa helper returns mono 16 kHz 16-bit PCM and delivers it as it arrives.
public sealed class MacVoiceCapture : IVoiceAudioCapture
{
    // The session the Cocoa helper gave the last start, set before anything speaks so a stop that
    // races the start is told apart and ignored. Zero is no session.
    private long _session;

    public Task<bool> EnsurePermissionAsync() => MacNative.RequestMicrophoneAsync();

    public Task StartAsync(Action<ArraySegment<short>> onPcm, CancellationToken ct = default)
    {
        var session = MacNative.StartMicrophone(onPcm);
        if (session == 0)
            throw new InvalidOperationException("The microphone could not be started.");
        // The session is recorded only after the native start returns a non-zero id. A failed
        // start leaves the previous session in place.
        Interlocked.Exchange(ref _session, session);
        // Cancellation stops this particular session, not whatever is in _session later. A newer
        // start is therefore left alone.
        ct.Register(() => MacNative.StopMicrophoneLater(session));

        // Nothing awaits the native stop.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the most recently started session. If no start has succeeded, this passes zero, the
    /// no-session value.
    /// </summary>
    public Task StopAsync() => MacNative.StopMicrophoneLater(Interlocked.Read(ref _session));
}

/// <summary>
/// Speaks through the system synthesiser and finishes once it has fallen silent or been cancelled.
/// </summary>
public sealed class MacTextToSpeech : ITextToSpeechService
{
    public Task SpeakAsync(string text, CancellationToken ct = default) => SpeakAsync(text, null, ct);

    public async Task SpeakAsync(string text, string? languageCode, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;
        MacNative.Speak(text, languageCode is null or "auto" ? null : languageCode);
        // The short pause gives the synthesiser time to report that it is speaking. Without it,
        // the loop could see "not speaking" before speech begins and return at once.
        await Task.Delay(150, ct);
        // Cancellation during a delay throws TaskCanceledException out of this method. The speech
        // itself is not stopped here; Stop does that.
        while (MacNative.IsSpeaking && !ct.IsCancellationRequested)
            await Task.Delay(100, ct);
    }

    public void Stop() => MacNative.StopSpeaking();
}

/// <summary>
/// The response arrives as WAV, which is written to a temporary file and played by the native
/// player until it stops or the caller cancels.
/// </summary>
public sealed class MacWavPlayback : IAudioPlayback
{
    public async Task PlayWavAsync(byte[] wavBytes, CancellationToken ct = default)
    {
        var path = Path.Combine(Path.GetTempPath(), $"mx-tts-{Guid.NewGuid():N}.wav");
        await File.WriteAllBytesAsync(path, wavBytes, ct);
        try
        {
            // A negative result means nothing started playing. The finally block still deletes the
            // temporary file.
            if (MacNative.AudioPlay(path) < 0)
                return;
            // Same reason as the speech pause: the player's state needs a moment to become 1,
            // which is treated as playing.
            await Task.Delay(100, ct);
            while (MacNative.AudioState == 1 && !ct.IsCancellationRequested)
                await Task.Delay(100, ct);
        }
        finally
        {
            // Stops playback only when the caller cancelled. Normal completion leaves the player
            // alone.
            if (ct.IsCancellationRequested)
                MacNative.AudioStop();
            try { File.Delete(path); } catch { /* the temp directory clears itself out */ }
        }
    }

    public void Stop() => MacNative.AudioStop();
}

/// <summary>
/// The support folder already came from SpecialFolder.ApplicationData; this adds the older support
/// folder and the log folder.
/// </summary>
public sealed class MacDataLocations : CoreDataLocations
{
    public override IEnumerable<string> Directories => base.Directories
        // Any release that reached a Mac before this one kept its files here. An update that
        // stops looking is an empty inbox that looks like a broken account.
        .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AlveNix Desktop"))
        .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Logs", "AlveNix Desktop"));

    public override Task ClearSecureStoreAsync()
    {
        KeychainCredentialKey.Delete();
        return Task.CompletedTask;
    }
}

/// <summary>
/// Now that the mail database's key lives in the Keychain rather than beside the database, the
/// cache's own view of the key is the adapter the Core was given for exactly this.
/// </summary>
public sealed class KeychainCacheKeyStore : ICacheKeyStore
{
    public string? Load() => KeychainCredentialKey.LoadCacheKey();

    public bool Save(string key) => KeychainCredentialKey.SaveCacheKey(key);
}

/// <summary>
/// The desktop's answers to "show the calendar" and the rest. It changes which page the one shell
/// is on - the page the person would reach by clicking, so the mouse and the voice stay the same
/// thing rather than two ways of doing one thing.
/// </summary>
public sealed class MacVoiceNavigationService : IVoiceNavigationService
{
    private static SyvaNix.ViewModels.MainViewModel Main
        => DesktopServices.Services.GetRequiredService<SyvaNix.ViewModels.MainViewModel>();

    public string? CurrentAccountId => Main.CurrentAccount?.Id;

    /// <summary>The composer in front, or else the most recently opened one.</summary>
    public AlveNix.Core.ViewModels.ComposeViewModel? ActiveComposer
        => Dispatcher.UIThread.Invoke(() => Views.HostWindows.ActiveComposer ?? Main.OpenComposers.LastOrDefault());

    public async Task NavigateAsync(string target)
    {
        // The section keys are passed as they are; anything else is lower-cased.
        var param = target is "Vault" or "Mail" or "Calendar" or "Contacts" or "Settings" ? target : target.ToLowerInvariant();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (Main.NavigateCommand.CanExecute(param))
                Main.NavigateCommand.Execute(param);
        });
    }

    public Task OpenEmailAsync(AlveNix.Core.Models.EmailSummary summary) => Task.CompletedTask;

    public async Task ShowMailViewAsync()
        => await Dispatcher.UIThread.InvokeAsync(() => Main.NavigateCommand.Execute("Mail"));

    // Composing runs on the desktop's own window: the composer is the same ComposeViewModel the
    // rest of the application uses.
    public async Task OpenComposerAsync(string toAddress)
        => await Dispatcher.UIThread.InvokeAsync(() => Main.OpenComposerForVoice(toAddress));

    public async Task OpenReplyAsync()
        => await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (Main.ReplyCommand.CanExecute(default))
                Main.ReplyCommand.Execute(default);
        });

    public async Task<AlveNix.Core.Models.Contact?> PickContactAsync(IReadOnlyList<AlveNix.Core.Models.Contact> candidates)
    {
        var labels = candidates
            .Select(c => string.IsNullOrWhiteSpace(c.Name) ? c.EmailAddress : $"{c.Name}  <{c.EmailAddress}>")
            .ToArray();
        var chosen = await Dispatcher.UIThread.InvokeAsync(
            () => Views.MessageDialog.ChooseAsync("Which contact did you mean?", "Choose who to write to.", labels));
        // A negative result, or an index outside the list, means no choice was made and returns
        // null.
        return chosen >= 0 && chosen < candidates.Count ? candidates[chosen] : null;
    }
}
