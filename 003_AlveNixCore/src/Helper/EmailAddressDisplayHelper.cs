using System.Net.Mail;
using System.Text.RegularExpressions;
using AlveNix.Core.Services;
using MimeKit;

namespace AlveNix.Core.Helper;

public static class EmailAddressDisplayHelper
{
    /// <summary>
    /// Renders a recipient list for display, with every address written out in full.
    /// </summary>
    /// <remarks>
    /// The raw header value kept changing shape between sources — the compose fields
    /// live as <c>"Name" &lt;mail&gt;</c> strings while the open detail keeps a real
    /// <see cref="MailboxAddress"/>. Parsing here gives one concrete rendering.
    ///
    /// Anything that parses to no address is returned untouched rather than emptied.
    /// </remarks>
    public static string TidyList(string? raw)
    {
        // Whitespace-only input comes back unchanged rather than trimmed; only null becomes empty.
        if (string.IsNullOrWhiteSpace(raw)) return raw ?? string.Empty;

        // If nothing parses, the raw text is kept, so an odd header still shows something.
        var parsed = ReplyRecipients.Parse(raw);
        return parsed.Count == 0 ? raw : ReplyRecipients.Format(parsed);
    }

    public static string GetDisplayName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

        // Typical format: "Name" <email@domain.com> or Name <email@domain.com>
        var nameMatch = Regex.Match(raw, "\"?(.*?)\"?\\s*<.*?>");
        if (nameMatch.Success && !string.IsNullOrWhiteSpace(nameMatch.Groups[1].Value))
        {
            return nameMatch.Groups[1].Value.Trim();
        }

        // If no angle brackets, maybe it's just an email
        return raw.Replace("\"", "").Replace("<", "").Replace(">", "").Trim();
    }
}
