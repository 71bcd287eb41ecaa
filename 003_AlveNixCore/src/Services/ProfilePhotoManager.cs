using AlveNix.Core.AppData;
using AlveNix.Core.Interfaces;

namespace AlveNix.Core.Services;

/// <summary>
/// The signed-in user's own profile picture, as the main window shows it: a file on this device
/// kept in step with the Portal. The device copy is shown at once; the Portal's answer then
/// replaces or removes it.
///
/// Each new picture gets a new file name, so an image bound to the path reloads instead of
/// showing the old, cached picture.
/// </summary>
public class ProfilePhotoManager
{
    private const string FilePrefix = "profile-photo-";

    private readonly ProfilePhotoApiService _api;
    private readonly IProfilePhotoService _picker;
    private readonly ILoggerService _logger;
    private readonly string _folder;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ProfilePhotoManager(ProfilePhotoApiService api, IProfilePhotoService picker, ILoggerService logger)
        : this(api, picker, logger, DefaultFolder())
    {
    }

    /// <summary>Test seam — keeps the pictures in <paramref name="folder"/>.</summary>
    public static ProfilePhotoManager ForTests(ProfilePhotoApiService api, IProfilePhotoService picker,
                                               ILoggerService logger, string folder)
        => new(api, picker, logger, folder);

    private ProfilePhotoManager(ProfilePhotoApiService api, IProfilePhotoService picker, ILoggerService logger, string folder)
    {
        _api = api;
        _picker = picker;
        _logger = logger;
        _folder = folder;
    }

    /// <summary>
    /// In the app's roaming folder, so a remote wipe of the app's data removes it too.
    /// </summary>
    public static string DefaultFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppBranding.RoamingFolderName, "profile-photo");

    /// <summary>
    /// The path of the picture to show, or null for none. The Portal is asked each time: its
    /// picture replaces the device copy, its "none" removes it, and no answer keeps the device copy.
    /// </summary>
    public async Task<string?> LoadAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var current = CurrentFile();
            var (status, bytes) = await _api.GetMyPhotoAsync();
            switch (status)
            {
                case PhotoLookupStatus.Found when bytes is not null:
                    // An unchanged picture keeps its file, so the image doesn't flicker.
                    if (current is not null && File.ReadAllBytes(current).AsSpan().SequenceEqual(bytes))
                        return current;
                    return Write(bytes);

                case PhotoLookupStatus.NotFound:
                    // Removed on another device, or never set.
                    DeleteFiles();
                    return null;

                default:
                    return current;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[Photo] load failed ({ex.GetType().Name})");
            return CurrentFile();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Lets the user pick and crop a picture, keeps it on this device and sends it to the Portal.
    /// Returns the new path, or null when the user cancelled or it could not be kept.
    /// </summary>
    public async Task<string?> SetAsync()
    {
        var bytes = await _picker.PickAndCropAsync();
        if (bytes is null || bytes.Length == 0) return null;

        await _gate.WaitAsync();
        try
        {
            var path = Write(bytes);
            // The device copy stays even when the Portal can't take it now; the next load then
            // shows whatever the Portal has.
            var error = await _api.UploadMyPhotoAsync(bytes);
            if (error is not null) _logger.LogWarning("[Photo] not saved on the Portal: " + error);
            return path;
        }
        catch (Exception ex)
        {
            _logger.LogError("[Photo] set failed", ex);
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Removes the picture from this device and from the Portal.</summary>
    public async Task DeleteAsync()
    {
        await _gate.WaitAsync();
        try
        {
            DeleteFiles();
            if (!await _api.DeleteMyPhotoAsync())
                _logger.LogWarning("[Photo] not removed on the Portal");
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[Photo] delete failed ({ex.GetType().Name})");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The newest picture file, or null when there is none.</summary>
    private string? CurrentFile()
    {
        if (!Directory.Exists(_folder)) return null;
        return new DirectoryInfo(_folder).GetFiles(FilePrefix + "*")
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault()?.FullName;
    }

    /// <summary>Writes a new file and removes the older ones.</summary>
    private string Write(byte[] bytes)
    {
        Directory.CreateDirectory(_folder);
        var ext = ProfilePhotoApiService.MediaTypeOf(bytes) == "image/png" ? ".png" : ".jpg";
        var path = Path.Combine(_folder, FilePrefix + DateTime.UtcNow.Ticks + ext);
        File.WriteAllBytes(path, bytes);
        DeleteFiles(except: path);
        return path;
    }

    private void DeleteFiles(string? except = null)
    {
        if (!Directory.Exists(_folder)) return;
        foreach (var f in Directory.GetFiles(_folder, FilePrefix + "*"))
        {
            if (string.Equals(f, except, StringComparison.Ordinal)) continue;
            try { File.Delete(f); }
            catch (IOException) { /* in use by the image control; replaced next time */ }
            catch (UnauthorizedAccessException) { }
        }
    }
}
