using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Services;
using AlveNix.Desktop.Views;

namespace AlveNix.Desktop.Services;

/// <summary>Implements <see cref="IDialogService"/> with native Avalonia dialogs and the system picker.</summary>
public sealed class AvaloniaDialogService : IDialogService
{
	/// <inheritdoc />
	public void ShowMessage(string title, string message)
	{
		// Fire and forget: returns before the dialog shows, and the dialog result is dropped.
		Dispatcher.UIThread.Post(() => MessageDialog.ShowAsync(title, message, null));
	}

	/// <inheritdoc />
	public void ShowError(string title, string error)
	{
		Dispatcher.UIThread.Post(() => MessageDialog.ShowAsync(title, error, null));
	}

	/// <inheritdoc />
	public bool AskQuestion(string title, string question)
	{
		// The Core contract is synchronous and the desktop never uses it; refuse
		// rather than show a modal synchronously.
		Program.Log($"[Dialog] synchronous question answered No: {title}");
		// Always No, whatever the question.
		return false;
	}

	/// <inheritdoc />
	public Task<bool> AskQuestionAsync(string title, string message) =>
		Dispatcher.UIThread.InvokeAsync<bool>(() => MessageDialog.ShowAsync(title, message, "Yes"));

	/// <inheritdoc />
	public Task<string?> GetInputAsync(string title, string prompt, string defaultValue = "") =>
		Dispatcher.UIThread.InvokeAsync(() => MessageDialog.AskTextAsync(title, prompt, defaultValue));

	/// <inheritdoc />
	public Task<DateTime?> PickDateTimeAsync(string title, DateTime defaultTime) =>
		Dispatcher.UIThread.InvokeAsync(() => MessageDialog.PickDateTimeAsync(title, defaultTime));

	/// <inheritdoc />
	public void ShowSignatureEditor()
	{
		Program.Log("[Dialog] signature editor requested (Settings → Signatures)");
	}

	/// <inheritdoc />
	public string? ShowSaveFileDialog(string defaultFileName)
	{
		// Never opens a picker: it picks a non-colliding name in ~/Downloads directly.
		return FreePath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
			DownloadMark.CleanName(defaultFileName, "attachment"));
	}

	/// <summary>Where a file named <paramref name="fileName"/> goes inside <paramref name="folder"/>,
	/// adding "(1)", "(2)"... when something is already there rather than overwriting it.</summary>
	internal static string FreePath(string folder, string fileName)
	{
		// GetFileName strips any folder parts so the result stays inside the folder; blank names
		// become "attachment".
		fileName = Path.GetFileName(string.IsNullOrWhiteSpace(fileName) ? "attachment" : fileName);
		var path = Path.Combine(folder, fileName);
		var stem = Path.GetFileNameWithoutExtension(fileName);
		var extension = Path.GetExtension(fileName);
		// Tries "name (1).ext", "name (2).ext" and so on; e.g. "a.pdf" taken gives "a (1).pdf".
		// The name is checked, not reserved, so two callers can get the same path.
		for (var n = 1; File.Exists(path); n++)
			path = Path.Combine(folder, $"{stem} ({n}){extension}");
		return path;
	}

	/// <inheritdoc />
	public async Task<List<string>> PickAttachmentFilesAsync()
	{
		var window = MacPaths.ActiveWindow;
		if (window is null)
			return [];

		var provider = window.StorageProvider;
		var options = new Avalonia.Platform.Storage.FilePickerOpenOptions
		{
			Title = "Attach files",
			AllowMultiple = true,
		};

		var files = await provider.OpenFilePickerAsync(options);
		// Picked items without a local path, such as virtual files, are dropped.
		return files.Select(f => f.TryGetLocalPath())
			.Where(p => !string.IsNullOrEmpty(p)).Select(p => p!)
			.ToList();
	}
}
