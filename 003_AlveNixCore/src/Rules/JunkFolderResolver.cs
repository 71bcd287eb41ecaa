using AlveNix.Core.Interfaces;

namespace AlveNix.Core.Rules;

/// <summary>
/// The mailbox's Junk folder, as the server declares it; a mailbox that has none gets a fresh
/// top-level "Junk".
/// </summary>
public static class JunkFolderResolver
{
    public const string CreatedName = "Junk";

    /// <summary>
    /// Whatever the server reports as Junk is used first; a folder is created only when none is
    /// found.
    /// </summary>
    public static async Task<string> ResolveAsync(IEmailService service)
    {
        var path = await TryFindAsync(service);
        if (!string.IsNullOrEmpty(path))
            return path;

        try
        {
            await service.CreateFolderAsync(CreatedName);
        }
        catch
        {
            // Already there, or refused: look again rather than giving up.
        }

        // The second lookup decides the result, so an error from the create call is ignored when
        // the folder now exists.
        var created = await TryFindAsync(service);
        return created is { Length: > 0 } ? created : null;
    }

    private static async Task<string> TryFindAsync(IEmailService service)
    {
        try
        {
            return await service.GetJunkFolderAsync();
        }
        catch
        {
            return null;
        }
    }
}
