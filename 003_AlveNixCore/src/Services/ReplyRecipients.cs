using System;
using System.Collections.Generic;
using System.Linq;
using MimeKit;

namespace AlveNix.Core.Services;

/// <summary>
/// Pure header-manipulation helpers for the Reply / ReplyAll flows. Deliberately
/// mail-provider-agnostic: it works on the already-parsed <see cref="Models.EmailMessage"/> header
/// strings and the account's normalised address, never on a transport object.
/// </summary>
public static class ReplyRecipients
{
    /// <summary>
    /// Splits a raw RFC 5322 address-list header into its mailboxes. Returns an empty list on blank/
    /// unparseable input rather than throwing — a malformed second address shouldn't fail the reply.
    /// Falls back to a semicolon-separated list (a real-world quirk of some servers).
    /// </summary>
    public static IReadOnlyList<MailboxAddress> Parse(string? header)
    {
        // Blank input returns an empty list without attempting a parse.
        if (string.IsNullOrWhiteSpace(header)) return Array.Empty<MailboxAddress>();
        if (InternetAddressList.TryParse(header, out var list)) return list.Mailboxes.ToList();

        // Some MTAs separate address-list entries with `;`, which MimeKit's strict comma splitter rejects.
        if (header.Contains(';') && InternetAddressList.TryParse(header.Replace(';', ','), out list))
            return list.Mailboxes.ToList();

        return Array.Empty<MailboxAddress>();
    }

    /// <summary>
    /// Serialises mailboxes back to a comma-separated header value. A mailbox without a real display
    /// name is written as the bare address; a display name that needs quoting is left to MimeKit.
    /// </summary>
    public static string Format(IEnumerable<MailboxAddress> addresses)
        => string.Join(", ", addresses.Select(FormatOne));

    private static readonly char[] NeedsQuoting = { ',', ';', '<', '>', '"', '(', ')', '[', ']', ':', '@', '\\' };

    private static string FormatOne(MailboxAddress a)
    {
        if (string.IsNullOrWhiteSpace(a.Name) || string.Equals(a.Name.Trim(), a.Address, StringComparison.OrdinalIgnoreCase))
            return a.Address; // no real display name → bare address is the safest round-trip

        var name = a.Name;
        return name.IndexOfAny(NeedsQuoting) < 0
            ? $"{name} <{a.Address}>"
            : a.ToString(); // MimeKit quotes a name carrying ; , < > ( ) @ etc. for us
    }

    /// <summary>
    /// The recipients produced by the two reply commands.
    /// </summary>
    /// <param name="To">Comma-separated mailboxes for the To field.</param>
    /// <param name="Cc">Comma-separated mailboxes for the Cc field (empty for a plain reply).</param>
    public sealed record Result(string To, string Cc);

    /// <summary>
    /// Classic Reply: To = the original sender; Cc = empty. When the sender header can't be parsed,
    /// its raw text is used as-is.
    /// </summary>
    public static ReplyRecipients.Result ForReply(AlveNix.Core.Models.EmailMessage original)
    {
        var from = ReplyRecipients.Parse(original.From);
        if (from.Count > 0)
            return new ReplyRecipients.Result(ReplyRecipients.Format(from), string.Empty);

        // From that parses to no mailboxes, even when it is non-blank, is passed through as raw
        // text; a null From gives an empty To.
        return new ReplyRecipients.Result(original.From ?? string.Empty, string.Empty);
    }

    /// <summary>
    /// Reply All: To = original sender + original To recipients (de-duped), Cc = original Cc
    /// recipients (de-duped against To). Both lists exclude <paramref name="selfAddress"/> (case-
    /// insensitive, trimmed) and any address already included, so you never reply to yourself or get a
    /// duplicate. Empty <paramref name="selfAddress"/> disables self-filtering.
    /// </summary>
    public static ReplyRecipients.Result ForReplyAll(AlveNix.Core.Models.EmailMessage original, string selfAddress)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Self goes into the set first, so any later mailbox with the same address
        // (case-insensitive) fails Add and is dropped from both To and Cc; self entries in the
        // headers are not trimmed, only selfAddress is.
        if (!string.IsNullOrWhiteSpace(selfAddress)) seen.Add(selfAddress.Trim());

        var to = new List<MailboxAddress>();
        // From is walked before To, so when the sender also appears in To, the sender's own entry
        // (and display name) is the one kept.
        foreach (var a in ReplyRecipients.Parse(original.From).Concat(ReplyRecipients.Parse(original.To)))
            if (seen.Add(a.Address)) to.Add(a);

        var cc = new List<MailboxAddress>();
        // This shares the set used for To, so an address already in To never repeats in Cc.
        foreach (var a in ReplyRecipients.Parse(original.Cc))
            if (seen.Add(a.Address)) cc.Add(a);

        // A Reply All that resolved no To should still have a recipient — fall back to the sender.
        if (to.Count == 0) to.AddRange(ReplyRecipients.Parse(original.From));

        return new ReplyRecipients.Result(ReplyRecipients.Format(to), ReplyRecipients.Format(cc));
    }
}
