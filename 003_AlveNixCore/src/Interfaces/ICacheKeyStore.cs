namespace AlveNix.Core.Interfaces;

/// <summary>
/// Where the device-wide cache encryption key is kept.
///
/// The key is 256 random bits — without it the bodies and attachments on disk are opaque, and
/// with it they are as readable as plain files. So this is the real secret of the local cache,
/// and where it rests decides what "encrypted at rest" means.
///
/// A protector that cannot unwrap a key (a different Windows profile, a restored backup)
/// must report failure rather than silently minting a new key: a fresh key makes every cached
/// body permanently undecryptable, which is worse than asking for a resync.
/// </summary>
public interface ICacheKeyStore
{
    /// <summary>The wrapped key as text, or null when none is stored.</summary>
    string? Load();

    /// <summary>Wraps and stores the key. Returns false when protection is unavailable.</summary>
    bool Save(string key);
}
