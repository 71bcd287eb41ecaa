using System.Text.Json.Serialization;

namespace AlveNix.Core.Rules;

/// <summary>
/// One entry on a person's own block list for one mailbox: a full address or "@domain", in the
/// stored form <see cref="BlockList.Normalize"/> gives.
/// </summary>
public sealed class BlockedSenderEntry
{
    [JsonPropertyName("value")]
    public string Value { get; set; } = string.Empty;

    /// <summary>The mailbox the block is for, lower-cased.</summary>
    [JsonPropertyName("mailboxAddress")]
    public string MailboxAddress { get; set; } = string.Empty;

    [JsonPropertyName("addedAt")]
    public DateTimeOffset? AddedAt { get; set; }

    /// <summary>True for "@domain" — everyone at that domain.</summary>
    [JsonIgnore]
    public bool IsDomain => BlockList.IsDomainEntry(Value);
}
