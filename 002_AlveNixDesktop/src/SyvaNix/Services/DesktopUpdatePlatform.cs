using AlveNix.Core.AppData;
using AlveNix.Core.Interfaces;

namespace SyvaNix.Services;

/// <summary>
/// The desktop's side of self-update: the manifest label of this operating system, the running
/// version, the folder the installer is downloaded into, and the hand-off of the verified
/// installer to the system's opener.
/// </summary>
public sealed class DesktopUpdatePlatform : IUpdatePlatform
{
    public string Platform =>
        OperatingSystem.IsMacOS() ? "macos"
        : OperatingSystem.IsWindows() ? "windows"
        : OperatingSystem.IsLinux() ? "linux"
        : string.Empty;

    public string CurrentVersion => AppVersion.Display;

    /// <summary>The same folder <see cref="AlveNix.Core.Updates.UpdateDownload"/> writes into.</summary>
    public string DownloadDirectory
    {
        get
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(local)) local = Path.GetTempPath();
            var folder = Path.Combine(local, AppBranding.LocalFolderName, "Updates");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    public Task<string> OpenInstallerAsync(string path)
    {
        WpfLinkService.Open(path);
        return Task.FromResult("The installer has opened. Follow its steps, then start AlveNix again.");
    }
}
