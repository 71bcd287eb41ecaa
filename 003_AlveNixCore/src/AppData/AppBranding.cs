namespace AlveNix.Core.AppData;

/// <summary>
/// Names of the per-user data folders (under the roaming and the local application data folder).
/// Both apps set them once at start from the appsettings.json key "AppData:FolderName", before any
/// service opens its files; everything that builds a data path reads them from here.
/// </summary>
public static class AppBranding
{
    /// <summary>Used when appsettings.json is absent or names no folder.</summary>
    public const string DefaultFolderName = "TelnotorEmail";

    /// <summary>Folder under the roaming application data folder (accounts, settings, stores).</summary>
    public static string RoamingFolderName { get; private set; } = DefaultFolderName;

    /// <summary>Folder under the local application data folder (caches, logs, guard status).</summary>
    public static string LocalFolderName { get; private set; } = DefaultFolderName;

    /// <summary>
    /// Sets both folder names to <paramref name="folderName"/>. A missing or blank value keeps the
    /// default. Only a single plain folder name is taken: the access guard wipes these folders, so a
    /// value that is a path ("..", "a/b", a rooted path) is ignored rather than followed.
    /// </summary>
    public static void Configure(string? folderName)
    {
        var name = folderName?.Trim();
        if (string.IsNullOrEmpty(name)
            || name == "." || name == ".."
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0)
            return;
        RoamingFolderName = name;
        LocalFolderName = name;
    }
}
