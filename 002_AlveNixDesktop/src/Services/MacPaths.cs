using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using AlveNix.Core.Services;

namespace AlveNix.Desktop.Services;

/// <summary>Small path, file and window helpers the macOS app needs.</summary>
internal static class MacPaths
{
	/// <summary>Per-user application data folder; created on first use.</summary>
	public static string AppData
	{
		get
		{
			// Reading this property also creates the folder, so it needs write access to
			// Application Support.
			var folder = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				"AlveNix Desktop");
			Directory.CreateDirectory(folder);
			return folder;
		}
	}

	/// <summary>Fixed roaming folder for the account catalogue and per-account databases.</summary>
	public static string AccountsBaseFolder =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			AlveNix.Core.AppData.AppBranding.RoamingFolderName);

	/// <summary>Moves an accounts catalogue left directly under the application data folder into
	/// AccountsBaseFolder; once, and only when the new location is free.</summary>
	public static void MoveLegacyAccountsFile()
	{
		try
		{
			// The old location is "accounts/accounts.json" straight under the data folder, without
			// the app's own folder name.
			var legacyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				"accounts", "accounts.json");
			var currentPath = Path.Combine(MacPaths.AccountsBaseFolder, "accounts", "accounts.json");
			// An existing file at the new location is never overwritten, so the move happens at
			// most once.
			if (!File.Exists(legacyPath) || File.Exists(currentPath))
				return;
			// only the old encrypted catalogue - never take over something else that was left there
			if (!File.ReadAllText(legacyPath).Contains("\"mx1:", StringComparison.Ordinal))
				return;
			Directory.CreateDirectory(Path.GetDirectoryName(currentPath)!);
			// The target folder is created first because File.Move does not create folders.
			File.Move(legacyPath, currentPath);
			// the folder it was left in holds nothing else
			if (!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(legacyPath)!).Any())
				Directory.Delete(Path.GetDirectoryName(legacyPath)!);
			Program.Log("[Accounts] moved accounts.json into the app folder");
		}
		catch (Exception ex)
		{
			// Only the exception type is logged, which keeps paths and content out of the log; the
			// old file stays where it was.
			Program.Log($"[Accounts] could not move the old accounts file: {ex.GetType().Name}");
		}
	}

	/// <summary>Writes a file readable and writable by its owner only, written through a temporary
	/// file that is then moved into place so another process never reads half an account catalogue.</summary>
	public static async Task WritePrivateAsync(string path, string content)
	{
		// The temporary file sits next to the target so the final move stays within one volume.
		var temporary = path + ".tmp";
		await File.WriteAllTextAsync(temporary, content);
		// Permissions are set before the move, so the file is never in place with wider access.
		if (!OperatingSystem.IsWindows())
			File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
		// overwrite replaces an existing catalogue in one step.
		File.Move(temporary, path, overwrite: true);
	}

	/// <summary>The main application window, or null outside a classic desktop lifetime.</summary>
	public static Window? MainWindow =>
		(Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

	/// <summary>The frontmost active window, falling back to the main window.</summary>
	public static Window? ActiveWindow =>
		(Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
			?.Windows.LastOrDefault(w => w.IsActive && w.IsVisible)
		?? MainWindow;
}
