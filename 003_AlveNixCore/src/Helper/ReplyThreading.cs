using System.Linq;
using AlveNix.Core.Models;
using MimeKit;

namespace AlveNix.Core.Helper;

/// <summary>
/// The RFC 5322 threading headers that turn a loose message into a conversation which lines up
/// correctly at the recipient.
///
/// <c>In-Reply-To</c> / <c>References</c> are a relation between a message being SENT and a message that
/// ALREADY EXISTS: <see cref="For"/> derives them from the original message, and <see cref="Apply"/>
/// stamps them, together with the message's own <c>Message-ID</c>, on the outgoing message.
/// </summary>
public static class ReplyThreading
{
    /// <summary>
    /// Twenty ids keep the header a manageable size while still holding the root and recent
    /// history.
    /// </summary>
    public const int MaxReferences = 20;

    /// <summary>
    /// The ids to stamp on a message that answers <paramref name="original"/>:
    /// <c>(messageId, references)</c> — the original's own Message-ID (what In-Reply-To points at) and the
    /// References chain, which ends with that same id.
    /// </summary>
    public static (string? MessageId, string? References) For(EmailMessage? original)
    {
        // Without a Message-ID on the original there is nothing to thread onto.
        var messageId = Clean(original?.MessageId);
        // A message without a usable Message-ID produces no threading headers at all, not even
        // References.
        if (original is null || messageId is null) return (null, null);

        var refs = Split(original.References);
        // When References is missing, In-Reply-To alone seeds the chain so the grandparent is
        // still linked.
        if (refs.Count == 0) { var irt = Clean(original.InReplyTo); if (irt is not null) refs.Add(irt); }
        // The original's own id always closes the chain, placed last unless it was already in the
        // list.
        if (!refs.Contains(messageId)) refs.Add(messageId);

        // Keep the chain bounded: the FIRST entry (the conversation root) and the most recent ones.
        if (refs.Count > MaxReferences) refs = refs.Take(1).Concat(refs.Skip(refs.Count - (MaxReferences - 1))).ToList();

        // Example: 25 ids reduce to the first and the last 19, 20 in all, joined by spaces.
        return (messageId, string.Join(" ", refs));
    }

    /// <summary>Stamps the triple on a finished MimeKit message.</summary>
    public static void Apply(MimeMessage message, string? messageId, string? inReplyTo, string? references)
    {
        // A blank id leaves the message's existing Message-ID as it was.
        var id = Clean(messageId);
        if (id is not null) message.MessageId = id;

        var parent = Clean(inReplyTo);
        if (parent is not null) message.InReplyTo = parent;

        // Already present ids are skipped, so applying the same references twice adds no
        // duplicates.
        foreach (var r in Split(references))
            if (!message.References.Contains(r)) message.References.Add(r);
    }

    /// <summary>Whitespace- or comma-separated message-ids → distinct bare ids (no angle brackets): what
    /// MimeKit's <c>References</c> wants.</summary>
    private static List<string> Split(string? ids)
        => (ids ?? string.Empty)
            .Split([' ', '\t', '\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries)
            .Select(Clean)
            .OfType<string>()
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// "&lt;a@b&gt;" and " a@b " both give "a@b"; "&lt;&gt;" gives null, because nothing remains
    /// after trimming.
    /// </summary>
    private static string? Clean(string? id)
        => string.IsNullOrWhiteSpace(id) ? null : id.Trim().Trim('<', '>').Trim() is { Length: > 0 } t ? t : null;
}
