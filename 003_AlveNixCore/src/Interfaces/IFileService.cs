namespace AlveNix.Core.Interfaces;

public interface IFileService
{
    /// <summary>Synchronous picker — kept for existing callers; needed on the UI thread anyway.</summary>
    string? PickFile();

    /// <summary>Awaitable picker for platforms where a blocking dialog is unsafe.</summary>
    Task<string?> PickFileAsync();

    /// <summary>
    /// Persists bytes to a location the platform allows writing to — the SAF document Uri string
    /// on Android, a real path on desktop. Callers must treat the returned value as opaque.
    /// </summary>
    Task<string?> SaveBytesAsync(string suggestedFileName, byte[] bytes, string? mimeType = null);

    /// <summary>Copies an existing app-local file out via the save UI; null when cancelled.</summary>
    Task<string?> SaveFileAsync(string suggestedFileName, string sourcePath, string? mimeType = null);
}
