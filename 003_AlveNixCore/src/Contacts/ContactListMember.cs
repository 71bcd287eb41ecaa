using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Contacts;

/// <summary>
/// One saved recipient — a MAILBOX, not just an address: a display name together with the address it
/// belongs to.
/// </summary>
public sealed class ContactListMember
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>
    /// Stored as given; no address validation is done in this type.
    /// </summary>
    [JsonPropertyName("email")] public string Email { get; set; } = "";
}
