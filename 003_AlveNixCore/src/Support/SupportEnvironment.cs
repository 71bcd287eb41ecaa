using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using AlveNix.Core.AppData;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Updates;
using Telnotor.Logging;

namespace AlveNix.Core.Support;

/// <summary>
/// What a report says about this installation, and where support keeps its files: the log folder
/// the bundle is made from, the outbox of reports waiting to be sent and the one pending crash.
///
/// Nothing personal: no user name, machine name or account is part of it.
/// </summary>
public sealed class SupportEnvironment
{
    /// <summary>The product key the support desk files reports under (the update feed's name).</summary>
    public string Product { get; init; } = ThisProduct.Name;
    public string AppVersion { get; init; } = "";
    /// <summary>The platform as support names it, e.g. "Mac".</summary>
    public string Platform { get; init; } = "";
    public string OsVersion { get; init; } = "";
    public string DeviceModel { get; init; } = "";
    /// <summary>The folder the app's daily log files are written to.</summary>
    public string LogFolder { get; init; } = "";
    /// <summary>The outbox: one subfolder per report that is still to be sent.</summary>
    public string PendingReportsFolder { get; init; } = "";
    /// <summary>The single crash summary waiting for the next launch.</summary>
    public string PendingCrashPath { get; init; } = "";

    /// <summary>
    /// The environment of this process. <paramref name="platform"/> gives the version; the
    /// <paramref name="platformName"/> is the name support files reports under ("Mac"), and
    /// when null the operating system's own name is used.
    /// </summary>
    public static SupportEnvironment ForHost(IUpdatePlatform platform, string? platformName)
    {
        ArgumentNullException.ThrowIfNull(platform);

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Same fallback as the log folder: a stripped environment still gets somewhere to queue.
        if (string.IsNullOrEmpty(local)) local = Path.GetTempPath();
        // Under the local data folder, so the access guard's wipe takes the queue with it.
        var root = Path.Combine(local, AppBranding.LocalFolderName, "Support");

        return new SupportEnvironment
        {
            Product = ThisProduct.Name,
            AppVersion = string.IsNullOrWhiteSpace(platform.CurrentVersion)
                ? typeof(SupportEnvironment).Assembly.GetName().Version?.ToString() ?? ""
                : platform.CurrentVersion,
            Platform = string.IsNullOrWhiteSpace(platformName) ? OsName() : platformName,
            OsVersion = RuntimeInformation.OSDescription.Trim(),
            DeviceModel = DeviceModelOf(),
            LogFolder = TelnoTorLogging.DefaultDesktopLogFolder(AppBranding.LocalFolderName),
            PendingReportsFolder = Path.Combine(root, "outbox"),
            PendingCrashPath = Path.Combine(root, "pending-crash.json"),
        };
    }

    /// <summary>
    /// The "device-info.txt" that goes first in a log bundle: this installation's details, the
    /// moment the bundle was made (UTC) and the correlation id support should look for.
    /// </summary>
    public string DeviceInfoText(string? correlationId, DateTime now)
    {
        var utc = now.Kind == DateTimeKind.Local ? now.ToUniversalTime() : now;
        var sb = new StringBuilder();
        sb.Append("Product: ").Append(Product).Append('\n');
        sb.Append("Version: ").Append(AppVersion).Append('\n');
        sb.Append("Platform: ").Append(Platform).Append('\n');
        sb.Append("OS: ").Append(OsVersion).Append('\n');
        sb.Append("Device: ").Append(DeviceModel).Append('\n');
        sb.Append("Architecture: ").Append(RuntimeInformation.OSArchitecture).Append('\n');
        sb.Append("Runtime: ").Append(RuntimeInformation.FrameworkDescription).Append('\n');
        sb.Append("Language: ").Append(CultureInfo.CurrentUICulture.Name is { Length: > 0 } ui ? ui : "invariant").Append('\n');
        sb.Append("Created (UTC): ")
          .Append(utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("Correlation id: ")
          .Append(string.IsNullOrWhiteSpace(correlationId) ? "none" : correlationId).Append('\n');
        return sb.ToString();
    }

    private static string OsName() =>
        OperatingSystem.IsMacOS() ? "Mac"
        : OperatingSystem.IsWindows() ? "Windows"
        : OperatingSystem.IsLinux() ? "Linux"
        : RuntimeInformation.OSDescription.Trim();

    /// <summary>
    /// The hardware model ("MacBookPro18,3"), or the architecture alone when it can't be read.
    /// Never throws: a missing model must not stop a report.
    /// </summary>
    private static string DeviceModelOf()
    {
        string? model = null;
        try
        {
            if (OperatingSystem.IsMacOS()) model = MacModel();
            else if (OperatingSystem.IsLinux())
            {
                const string dmi = "/sys/devices/virtual/dmi/id/product_name";
                if (File.Exists(dmi)) model = File.ReadAllText(dmi).Trim();
            }
            else if (OperatingSystem.IsWindows())
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                model = key?.GetValue("SystemProductName") as string;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DllNotFoundException
                                       or EntryPointNotFoundException or System.Security.SecurityException)
        {
            model = null;
        }

        var arch = RuntimeInformation.OSArchitecture.ToString();
        return string.IsNullOrWhiteSpace(model) ? arch : $"{model.Trim()} ({arch})";
    }

    [DllImport("libc", EntryPoint = "sysctlbyname")]
    private static extern int SysctlByName(string name, byte[]? value, ref nint length, nint newValue, nint newLength);

    private static string? MacModel()
    {
        nint length = 0;
        if (SysctlByName("hw.model", null, ref length, 0, 0) != 0 || length <= 0) return null;
        var buffer = new byte[length];
        if (SysctlByName("hw.model", buffer, ref length, 0, 0) != 0) return null;
        return Encoding.ASCII.GetString(buffer, 0, (int)length).TrimEnd('\0');
    }
}
