using System.Text.Json.Serialization;

namespace AlveNix.Core.Rules;

/// <summary>
/// One rule for new Inbox mail: every condition that is filled in must match, and then the
/// actions run. A text condition may hold several words separated by commas — any of them
/// matches. Stored on this device by <see cref="MailRuleStore"/> and, with consent, sent as is
/// to the server inside <see cref="ServerRuleSetDto.Rules"/>.
/// </summary>
public sealed class MailRule
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>The account on this device; the server keys the set by mailbox address instead.</summary>
    [JsonPropertyName("accountId")]
    public string AccountId { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    // --- conditions (null = not used) ------------------------------------------------------

    [JsonPropertyName("fromContains")]
    public string? FromContains { get; set; }

    [JsonPropertyName("subjectContains")]
    public string? SubjectContains { get; set; }

    [JsonPropertyName("toOrCcContains")]
    public string? ToOrCcContains { get; set; }

    [JsonPropertyName("onlyWithAttachments")]
    public bool OnlyWithAttachments { get; set; }

    // --- actions ---------------------------------------------------------------------------

    /// <summary>The folder path to move the mail to, or null to leave it in the Inbox.</summary>
    [JsonPropertyName("moveToFolder")]
    public string? MoveToFolder { get; set; }

    [JsonPropertyName("markAsRead")]
    public bool MarkAsRead { get; set; }

    /// <summary>When this rule matches, the rules below it are not looked at.</summary>
    [JsonPropertyName("stopAfterThis")]
    public bool StopAfterThis { get; set; } = true;

    /// <summary>A rule without a condition would act on every message, so it is never saved.</summary>
    [JsonIgnore]
    public bool HasCondition =>
        !string.IsNullOrWhiteSpace(FromContains)
        || !string.IsNullOrWhiteSpace(SubjectContains)
        || !string.IsNullOrWhiteSpace(ToOrCcContains)
        || OnlyWithAttachments;

    [JsonIgnore]
    public bool HasAction => !string.IsNullOrWhiteSpace(MoveToFolder) || MarkAsRead;

    /// <summary>One line for the rule list, and the name of a rule saved without one:
    /// "From contains "acme" and has an attachment → move to Invoices, mark as read".</summary>
    [JsonIgnore]
    public string Summary
    {
        get
        {
            var conditions = new List<string>();
            if (!string.IsNullOrWhiteSpace(FromContains))
                conditions.Add($"from contains \"{FromContains.Trim()}\"");
            if (!string.IsNullOrWhiteSpace(ToOrCcContains))
                conditions.Add($"to or Cc contains \"{ToOrCcContains.Trim()}\"");
            if (!string.IsNullOrWhiteSpace(SubjectContains))
                conditions.Add($"subject contains \"{SubjectContains.Trim()}\"");
            if (OnlyWithAttachments)
                conditions.Add("has an attachment");

            var actions = new List<string>();
            if (!string.IsNullOrWhiteSpace(MoveToFolder))
                actions.Add($"move to {MoveToFolder.Trim()}");
            if (MarkAsRead)
                actions.Add("mark as read");

            var when = conditions.Count == 0 ? "any mail" : string.Join(" and ", conditions);
            var then = actions.Count == 0 ? "do nothing" : string.Join(", ", actions);
            var line = $"{when} → {then}";
            return char.ToUpperInvariant(line[0]) + line[1..];
        }
    }

    /// <summary>A separate copy, so an edit can be checked before it replaces the stored rule.</summary>
    public MailRule Clone() => (MailRule)MemberwiseClone();
}
