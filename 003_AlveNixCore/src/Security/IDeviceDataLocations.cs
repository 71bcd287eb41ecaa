namespace AlveNix.Core.Security;

/// <summary>
/// Where the device keeps its own database files, declared so that removing the account CAN
/// remove everything the app wrote — cached bodies, stored attachments, queued drafts,
/// blocked senders.
/// </summary>
public interface IDeviceDataLocations
{
    /// <summary>
    /// Existing directories that belong to mail stored on this device. A directory is named
    /// rather than one file so that a new kind of local data is never silently left behind
    /// just because its author did not revisit this list.
    /// </summary>
    IEnumerable<string> Directories { get; }

    /// <summary>Loose files directly in the app folder (notably the secure store's key and record).</summary>
    IEnumerable<string> Files { get; }

    /// <summary>
    /// Removes the device key and every stored account record, so a returning user starts from a
    /// clean sign-in instead of a "pending removal" hold.
    /// </summary>
    Task ClearSecureStoreAsync();
}
