using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlveNix.Core.Contacts;

/// <summary>
/// A named group of recipients, offered when composing a message.
///
/// A list belongs to a company (a COMPANY list, shared with everyone) or to one account (a MINE list,
/// only the account that made it sees it).
///
/// Members are MAILBOXES (display name <i>and</i> address), not bare addresses — two people may share a
/// display name, and a list that already knows the right recipient is the whole point of saving it.
/// </summary>
public sealed class ContactList
{
    /// <summary>
    /// The id identifies a list across edits, so renaming keeps its identity.
    /// </summary>
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("describe")] public string? Describe { get; set; }
    /// <summary>
    /// False marks a MINE list that belongs to one account.
    /// </summary>
    [JsonPropertyName("isCompany")] public bool IsCompany { get; set; }
    /// <summary>
    /// Initialized empty so Summary and Addresses work even when the JSON omits members.
    /// </summary>
    [JsonPropertyName("members")] public List<ContactListMember> Members { get; set; } = new();

    /// <summary>Short caption for the list on screen ("Mine" / "Company").</summary>
    [JsonIgnore] public string Kind => IsCompany ? "Company" : "Mine";

    /// <summary>"3 people · finance" — what a pane shows under the name.</summary>
    [JsonIgnore] public string Summary =>
        $"{Members.Count} {(Members.Count == 1 ? "person" : "people")}" + (string.IsNullOrEmpty(Describe) ? "" : " · " + Describe);

    /// <summary>The members in one line, names where known — what the list window shows under the name.</summary>
    [JsonIgnore] public string Preview => string.Join(", ", Members.Select(m => string.IsNullOrWhiteSpace(m.Name) ? m.Email : m.Name));

    /// <summary>The addresses alone.</summary>
    [JsonIgnore] public IEnumerable<string> Addresses => Members.Select(m => m.Email);
}
