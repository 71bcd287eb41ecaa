using Avalonia.Platform.Storage;
using AlveNix.Core.Interfaces;
using SkiaSharp;

namespace AlveNix.Desktop.Services;

/// <summary>Picks a picture, crops it to a square and resizes it with SkiaSharp.</summary>
public sealed class AvaloniaProfilePhotoService : IProfilePhotoService
{
	/// <inheritdoc />
	public async Task<byte[]?> PickAndCropAsync()
	{
		var window = MacPaths.ActiveWindow;
		if (window is null)
			return null;

		var provider = window.StorageProvider;
		var picked = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = "Choose a profile photo",
			AllowMultiple = false,
			FileTypeFilter = [FilePickerFileTypes.ImageAll],
		});
		var file = picked.FirstOrDefault();
		if (file is null)
			return null;

		var path = file.TryGetLocalPath();
		if (path is null)
			return null;

		// Decoding and resizing run off the UI thread.
		return await Task.Run(() =>
		{
			try
			{
				using var original = SKBitmap.Decode(path);
				// Decode returns null for files it can't read as an image.
				if (original is null)
					return null;

				// square the photo, then scale it to something sensible for an avatar
				var side = Math.Min(original.Width, original.Height);
				// Centred square; e.g. 1200x800 gives side 800 and crop (200,0)-(1000,800).
				var crop = new SKRectI(
					(original.Width - side) / 2,
					(original.Height - side) / 2,
					(original.Width + side) / 2,
					(original.Height + side) / 2);

				using var squared = new SKBitmap(side, side, false);
				original.ExtractSubset(squared, crop);

				// a profile picture is small by definition - smaller photos would be blurred up otherwise
				const int target = 512;
				// Only scales down; e.g. side 300 stays 300, side 800 becomes 512.
				var size = Math.Min(target, side);
				using var scaled = squared.Resize(new SKImageInfo(size, size),
					new SKSamplingOptions(SKCubicResampler.Mitchell));

				// Uses the unscaled square if Resize returns null.
				using var image = SKImage.FromBitmap(scaled ?? squared);
				using var data = image.Encode(SKEncodedImageFormat.Jpeg, 85);
				return data.ToArray();
			}
			catch (Exception ex)
			{
				Program.Log($"[Photo] could not prepare the picture: {ex.GetType().Name}");
				return null;
			}
		});
	}
}
