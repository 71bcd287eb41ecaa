/*
 * Shows the frontmost active window's storage picker, falling back to the main window, to pick a
 * file or choose where to save one, and returns local paths. The async methods return null when
 * there is no window, the picker is cancelled, or the choice has no local path. Both save methods
 * clean the suggested name with fallback "file", write the data, then apply DownloadMark to the
 * saved path.
 */
using Avalonia.Platform.Storage;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Services;

namespace AlveNix.Desktop.Services;

/// <summary>Implements <see cref="IFileService"/> with the Avalonia storage provider.</summary>
public sealed class AvaloniaFileService : IFileService
{
	/// <inheritdoc />
	public string? PickFile()
	{
		Program.Log("[File] synchronous PickFile called; use PickFileAsync");
		return null;
	}

	/// <inheritdoc />
	public async Task<string?> PickFileAsync()
	{
		var window = MacPaths.ActiveWindow;
		if (window is null)
			return null;

		var provider = window.StorageProvider;
		var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			AllowMultiple = false,
		});

		// A cancelled picker gives an empty list, so FirstOrDefault yields null.
		return files.FirstOrDefault()?.TryGetLocalPath();
	}

	/// <inheritdoc />
	public async Task<string?> SaveBytesAsync(string suggestedFileName, byte[] bytes, string? mimeType = null)
	{
		var window = MacPaths.ActiveWindow;
		if (window is null)
			return null;

		var provider = window.StorageProvider;
		var saved = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
		{
			SuggestedFileName = DownloadMark.CleanName(suggestedFileName, "file"),
		});

		var localPath = saved?.TryGetLocalPath();
		if (localPath is null)
			return null;

		// Writing happens only after a local path is confirmed, so a cancelled dialog writes
		// nothing.
		await File.WriteAllBytesAsync(localPath, bytes);
		DownloadMark.Apply(localPath);
		return localPath;
	}

	/// <inheritdoc />
	public async Task<string?> SaveFileAsync(string suggestedFileName, string sourcePath, string? mimeType = null)
	{
		var window = MacPaths.ActiveWindow;
		if (window is null)
			return null;

		var provider = window.StorageProvider;
		var saved = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
		{
			SuggestedFileName = DownloadMark.CleanName(suggestedFileName, "file"),
		});

		var localPath = saved?.TryGetLocalPath();
		if (localPath is null)
			return null;

		// The source is streamed rather than loaded whole, and File.Create truncates any existing
		// file at the chosen path.
		await using var source = File.OpenRead(sourcePath);
		await using var destination = File.Create(localPath);
		await source.CopyToAsync(destination);
		DownloadMark.Apply(localPath);
		return localPath;
	}
}
