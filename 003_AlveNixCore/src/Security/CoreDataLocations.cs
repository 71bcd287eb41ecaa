using AlveNix.Core.AppData;

namespace AlveNix.Core.Security;

public class CoreDataLocations : IDeviceDataLocations
{
    public virtual IEnumerable<string> Directories
    {
        get
        {
            foreach (var root in new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            }.Where(r => !string.IsNullOrEmpty(r)).Distinct())
            foreach (var folderName in new[] { AppBranding.RoamingFolderName, AppBranding.LocalFolderName }.Distinct())
                yield return Path.Combine(root, folderName);

            yield return Path.Combine(Path.GetTempPath(), "Telnotor");
            yield return Path.Combine(Path.GetTempPath(), AppBranding.RoamingFolderName);

#pragma warning disable CA1416 // LocalApplicationData is ~/.local/share on non-Windows by design
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // A missing folder reads as "", which would make this a path relative to the working directory.
            if (!OperatingSystem.IsWindows() && !string.IsNullOrEmpty(local))
                yield return Path.Combine(local, "Logs", "Protocol");
#pragma warning restore CA1416
        }
    }

    public virtual IEnumerable<string> Files
    {
        get
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(local)) return Array.Empty<string>();
            var db = Path.Combine(local, AppBranding.LocalFolderName + "_Cache.db3");
            // The write-ahead log, shared-memory and rollback journal companions are listed too,
            // since deleting only the main database file would leave data in them.
            // Off Windows ReplyTemplatesService keeps the company's templates directly in this folder.
            return new[] { db, db + "-wal", db + "-shm", db + "-journal", Path.Combine(local, "reply-templates.json") };
        }
    }

    public virtual Task ClearSecureStoreAsync() => Task.CompletedTask;
}
