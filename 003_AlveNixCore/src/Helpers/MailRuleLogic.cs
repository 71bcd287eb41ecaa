using AlveNix.Core.Models;
using AlveNix.Core.Rules;

namespace AlveNix.Core.Helpers;

/// <summary>
/// The pure part of the local rule runner: which Inbox messages are new since the last pass, and
/// what the block lists and rules do with one message. No I/O, so every branch can be tested.
/// </summary>
public static class MailRuleLogic
{
    /// <summary>
    /// The Inbox UIDs a pass should look at, and the mark to store afterwards.
    /// <list type="bullet">
    /// <item>No mark yet: everything already in the Inbox is left alone and the mark starts at the
    /// highest UID (0 for an empty Inbox), so only mail arriving from now on is handled.</item>
    /// <item>Otherwise every UID above the mark, oldest first.</item>
    /// <item>All UIDs below the mark: the server renumbered the Inbox (a new UIDVALIDITY), so the
    /// mark restarts at the highest UID instead of waiting for the old numbers to come round.</item>
    /// </list>
    /// The mark never goes down otherwise.
    /// </summary>
    public static (List<uint> Todo, uint Mark) Plan(uint? mark, IReadOnlyCollection<uint> uids)
    {
        var max = uids.Count == 0 ? 0u : uids.Max();

        if (mark is null)
            return (new List<uint>(), max);

        if (uids.Count == 0)
            return (new List<uint>(), mark.Value);

        if (max < mark.Value)
            return (new List<uint>(), max);

        var todo = uids.Where(u => u > mark.Value).Distinct().OrderBy(u => u).ToList();
        return (todo, Math.Max(mark.Value, max));
    }

    /// <summary>
    /// The outcome for one message. A block (company entries first) wins over every rule: the
    /// message goes to Junk, marked as read. Otherwise the enabled rules run top to bottom; the
    /// first matching rule that moves decides the folder (a message can only be in one), any
    /// matching rule can mark it read, and a matching rule with StopAfterThis ends the list.
    /// </summary>
    public static RuleOutcome Evaluate(
        IEnumerable<CompanyBlockEntry>? company,
        IEnumerable<BlockedSenderEntry>? blocked,
        IEnumerable<MailRule>? rules,
        EmailMessage email)
    {
        if (BlockList.Find(company, blocked, email.From) is not null)
            return new RuleOutcome(null, MarkRead: !email.IsRead, ToJunk: true);

        string? moveTo = null;
        var markRead = false;
        foreach (var rule in rules ?? Enumerable.Empty<MailRule>())
        {
            if (!rule.Enabled || !Matches(rule, email))
                continue;

            if (moveTo is null && !string.IsNullOrWhiteSpace(rule.MoveToFolder))
                moveTo = rule.MoveToFolder.Trim();
            markRead |= rule.MarkAsRead;

            if (rule.StopAfterThis)
                break;
        }

        // Marking a message read that already is would only cost a server call.
        markRead &= !email.IsRead;
        return moveTo is null && !markRead ? RuleOutcome.None : new RuleOutcome(moveTo, markRead);
    }

    /// <summary>
    /// Whether every filled-in condition of the rule holds for the message. A rule with no
    /// condition matches nothing, so a half-built rule can never act on all mail.
    /// </summary>
    public static bool Matches(MailRule rule, EmailMessage email)
    {
        if (!rule.HasCondition)
            return false;

        if (!string.IsNullOrWhiteSpace(rule.FromContains) && !ContainsAny(email.From, rule.FromContains))
            return false;

        if (!string.IsNullOrWhiteSpace(rule.ToOrCcContains)
            && !ContainsAny(email.To + "\n" + email.Cc, rule.ToOrCcContains))
            return false;

        if (!string.IsNullOrWhiteSpace(rule.SubjectContains) && !ContainsAny(email.Subject, rule.SubjectContains))
            return false;

        if (rule.OnlyWithAttachments && !email.HasAttachments)
            return false;

        return true;
    }

    /// <summary>True when the text holds any of the comma-separated words, ignoring case.</summary>
    public static bool ContainsAny(string? text, string? words)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(words))
            return false;

        return words.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
    }
}
