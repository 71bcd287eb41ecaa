using SQLite;

namespace AlveNix.Core.Models;

/// <summary>
/// Someone you have written to, remembered so the rest of the app knows their name
/// without a trip to the server — the compose address line autocompletes from it, and
/// reading a message shows a name rather than a raw address.
///
/// This is a cache of what the company directory already says, not a second source of
/// truth, so it can be rebuilt at any time and losing it costs nothing.
/// </summary>
public class Contact
{
    /// <summary>The address, kept lower-case so lookups and folders agree.</summary>
    [SQLite.PrimaryKey, LiteDB.BsonId]
    public string EmailAddress { get; set; } = string.Empty;

    /// <summary>Display name. May be empty while only the address is known.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>How often this person has been written to, used to rank suggestions.</summary>
    public int UseCount { get; set; }

    /// <summary>When this person was last written to, for the same ranking.</summary>
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// The account whose mail this was learned from. Empty for entries that survived
    /// the move to a single shared store, so older rows are not thrown away.
    /// </summary>
    public string AccountId { get; set; } = string.Empty;
}
