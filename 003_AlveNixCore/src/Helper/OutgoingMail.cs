using System.Net;
using System.Text.RegularExpressions;
using AlveNix.Core.Security;
using MimeKit;
using MimeKit.Utils;

namespace AlveNix.Core.Helper;

/// <summary>
/// Telnotor's part of getting outgoing mail DELIVERED, as opposed to accepted.
///
/// The single cause behind "the recipient doesn't see my mail" was unqualified <c>Message-ID</c> domains:
/// <c>MimeUtils.GenerateMessageId()</c> falls back to <c>Dns.GetHostName()</c> when handed no domain, so
/// every message went out as &lt;guid@CORP-LAPTOP&gt; — an unroutable, single-label name that fails DMARC
/// alignment, looks "internal", scores as auto-generated, and gets silently dropped. The same MessageId
/// also breaks in-reply-to/references threading for every recipient who has NOT already cached the
/// original conversation.
///
/// Using the sender's own domain is not cosmetic: it has to match the From / SPF / DKIM / DMARC
/// alignment domain, which is what the receiving MTA checks first.
///
/// SSL/TLS, STARTTLS and the submission port live in <see cref="MailTransportSecurity"/>.
/// </summary>
public static class OutgoingMail
{
    /// <summary>
    /// RFC 2606 reserves ".invalid" — a Message-ID on it is structurally sound yet provably unresolvable,
    /// so it can never alias a real host or domain.
    /// </summary>
    public const string FallbackDomain = "telnotor.invalid";

    /// <summary>
    /// A globally-unique Message-ID aligned to the sender's domain.
    /// </summary>
    public static string NewMessageId(string? senderAddress = null)
        => MimeUtils.GenerateMessageId(DomainOf(senderAddress));

    /// <summary>
    /// Guarantees <paramref name="message"/> carries a usable Message-ID before it leaves through SMTP.
    /// Honours a well-formed ID a caller or server already assigned; replaces a missing, empty or
    /// machine-name-only ID (<c>&lt;guid@CORP-LAPTOP&gt;</c>, <c>&lt;guid@CORP-LAPTOP.corp.local&gt;</c>) with one on
    /// the sender's domain.
    /// </summary>
    public static void EnsureMessageId(MimeMessage message, string? senderAddress)
    {
        // An ID that is present and not a machine-name ID is kept even if its domain differs from
        // the sender's.
        var current = message.MessageId;
        if (string.IsNullOrWhiteSpace(current) || IsMachineNameId(current))
            message.MessageId = NewMessageId(senderAddress);
    }

    /// <summary>
    /// True when the ID's host is this machine's own name — the NetBIOS name, the DNS host name, or the
    /// DNS host name followed by a domain suffix.
    /// </summary>
    internal static bool IsMachineNameId(string id)
    {
        // LastIndexOf is used because a local part may itself contain a quoted '@'; with no '@' at
        // all the ID is left in place.
        var at = id.LastIndexOf('@');
        if (at < 0) return false;

        // Message-ID values may arrive with or without angle brackets, so a trailing '>' is
        // trimmed before comparing.
        var host = id[(at + 1)..].Trim('>', ' ');

        string machine;
        try { machine = Dns.GetHostName(); }
        catch { machine = string.Empty; }   // an unresolvable local hostname still leaves the NetBIOS check below

        // The NetBIOS name is checked on its own because it can differ from the DNS host name,
        // e.g. when truncated to 15 characters.
        if (host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
        if (machine.Length > 0 && host.Equals(machine, StringComparison.OrdinalIgnoreCase)) return true;
        // The trailing dot stops "LAPTOP" from matching "LAPTOP2.corp.local" while still matching
        // "LAPTOP.corp.local".
        return machine.Length > 0 && host.StartsWith(machine + ".", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The domain part of an address, or the reserved fallback when there isn't a usable one to borrow.
    /// Only a genuine dotted domain is returned — <see cref="MimeUtils.GenerateMessageId(string?)"/> falls
    /// back to the machine NAME on any value it deems unusable (e.g. one without a '.'), which is exactly
    /// the broken Message-ID this class exists to prevent.
    /// </summary>
    internal static string DomainOf(string? address)
    {
        // Null, empty or blank input gives the fallback without parsing.
        if (string.IsNullOrWhiteSpace(address)) return FallbackDomain;

        // Unwrap "Name <a@b>" before slicing — otherwise everything up to the '>' is treated as the domain.
        if (MailboxAddress.TryParse(address, out var m)) address = m.Address;

        var at = address.LastIndexOf('@');
        var domain = at >= 0 ? address[(at + 1)..].Trim().TrimEnd('>') : string.Empty;

        return domain.Length > 0 && domain.Contains('.') && !domain.Contains(' ')
            ? domain.ToLowerInvariant()
            : FallbackDomain;
    }

    /// <summary>
    /// A plain-text alternative so spam filters and text-only clients don't treat the message as
    /// HTML-without-text — a missing text part is an inbox-placement penalty. Uses the tag-aware
    /// stripper in <see cref="HtmlTextHelper"/> rather than a tag-unaware regex replace.
    /// </summary>
    public static BodyBuilder BodyFromHtml(string? html)
    {
        var builder = new BodyBuilder { HtmlBody = html ?? string.Empty };
        // A blank body gets no text part at all, only an empty HtmlBody.
        if (string.IsNullOrWhiteSpace(html)) return builder;

        // Insert a <br> before a block-level tag that directly follows other content, so tag-stripping
        // preserves the same paragraph/line breaks the HTML body visibly has instead of collapsing the
        // body into one run of text. Only the text part uses this copy; HtmlBody keeps the original html.
        var normalized = Regex.Replace(html, @"(?i)(?<!^)\s*<(div|p|li|tr|h[1-6]|blockquote)\b", "<br>$0");
        // Input that does not look like HTML is used as the text part unchanged.
        var plain = HtmlTextHelper.LooksLikeHtml(html) ? HtmlTextHelper.HtmlToPlainText(normalized) : html;
        // An HTML body with no readable text, e.g. only images, leaves TextBody unset rather than
        // empty.
        if (!string.IsNullOrWhiteSpace(plain)) builder.TextBody = plain;
        return builder;
    }
}
