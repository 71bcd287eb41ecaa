namespace AlveNix.Core.Interfaces;

/// <summary>
/// What installing an update needs from the operating system — deliberately platform-neutral:
/// this answers "where may the installer be written?" and "hand the finished file to whatever
/// installs software on this device".
///
/// Kept apart from <see cref="ILoggerService"/> and <see cref="ICacheKeyStore"/>: those are
/// services the app uses to operate, this is the app acting ON the operating system.
/// </summary>
public interface IUpdatePlatform
{
    /// <summary>
    /// The label the update manifest uses for this device — "android", "windows", "macos" or
    /// "linux". A manifest carries one installer per platform, so this selects the right one;
    /// getting it wrong hands the device an installer it cannot run.
    /// </summary>
    string Platform { get; }

    /// <summary>The version this build was made from, e.g. "1.0.4.0".</summary>
    string CurrentVersion { get; }

    /// <summary>
    /// An app-private directory the installer may be written into and staged from — no storage
    /// permission exists or is sought, and it is removable again the moment the user backs out.
    /// </summary>
    string DownloadDirectory { get; }

    /// <summary>
    /// Hands the already-verified file at <paramref name="path"/> to the operating system's
    /// normal software installer, returning a short note for the user.
    ///
    /// Async because a platform may have to wait for an installation permission and the
    /// installer prompt before the result is known.
    /// </summary>
    Task<string> OpenInstallerAsync(string path);
}
