using System.Linq;
using MimeKit;

namespace AlveNix.Core.Helper;

/// <summary>
/// Validates the To / Cc / Bcc header before anything is sent.
///
/// The mail server is only handed the ADDRESSEE (the <c>RCPT TO</c> envelope) and will happily accept a
/// mail whose visible To header is empty — so a "To" typed with a name but no address left every
/// recipient field blank in the sent message, while the copy to the owner (addressed directly) still
/// arrived looking correct. The headers are written straight from these fields, so validity has to be
/// checked here, up front.
/// </summary>
public static class RecipientCheck
{
    /// <summary>
    /// Parses a comma / semicolon separated recipient list exactly the way the headers are written
    /// (commas inside quoted display names are kept) and returns what didn't make it through.
    /// An unparseable entry is invalid; a parsed token (e.g. "Jane Doe &lt;jane@x&gt;")
    /// is judged by the address it actually carries, not the token text.
    /// </summary>
    public static List<string> Invalid(string? list)
    {
        // The list keeps the original token text so the caller can show the user exactly what was
        // typed.
        var invalid = new List<string>();
        // A blank field yields no invalid entries; whether an empty To is allowed is decided
        // elsewhere.
        if (string.IsNullOrWhiteSpace(list)) return invalid;
        foreach (var token in Split(list))
        {
            if (!IsAddress(token)) invalid.Add(token);
        }
        return invalid;
    }

    /// <summary>One recipient token, as a mailbox: RFC 5321/5322 grammar via MimeKit's parser, then a
    /// name@domain.TLD bar on top — a domain without a dot (<c>x@y</c>, <c>user@localhost</c>) parses as
    /// valid in MimeKit but is not a deliverable address.</summary>
    public static bool IsAddress(string entry)
    {
        if (!MailboxAddress.TryParse(entry.Trim(), out MailboxAddress? mailbox)) return false;

        var address = mailbox.Address ?? string.Empty;
        var at = address.LastIndexOf('@');
        // at equal to 0 means an empty local part; at at the last index means an empty domain.
        if (at <= 0 || at == address.Length - 1) return false;   // no local part / no domain part

        var domain = address[(at + 1)..];
        // "a@.com" and "a@b." are rejected even though each domain contains a dot.
        return domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.')
               && !address.Any(char.IsWhiteSpace);
    }

    // Mirrors MimeKit's header tokeniser: a separator only counts outside quotes and outside <…> groups.
    public static IEnumerable<string> Split(string list)
    {
        var current = new System.Text.StringBuilder();
        var inQuotes = false;
        var angle = 0;
        foreach (var c in list)
        {
            // Quotes toggle without escape handling, so an escaped quote inside a display name
            // ends the quoted run.
            if (c == '"') { inQuotes = !inQuotes; }
            else if (c == '<' && !inQuotes) angle++;
            else if (c == '>' && !inQuotes && angle > 0) angle--;

            if (c is ';' or ',' && !inQuotes && angle == 0)
            {
                if (current.ToString().Trim().Length > 0) yield return current.ToString().Trim();
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        if (current.ToString().Trim().Length > 0) yield return current.ToString().Trim();
    }
}
