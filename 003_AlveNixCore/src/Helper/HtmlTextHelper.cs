using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace AlveNix.Core.Helper;

/// <summary>
/// Moves mail bodies between HTML and plain text: a tag-aware stripper for the text part, the
/// spoken and the AI copy of a message, the reverse for showing or inserting plain text in an HTML
/// body, and the test that tells the two apart.
/// </summary>
public static class HtmlTextHelper
{
    /// <summary>
    /// A real tag of the everyday mail vocabulary, opening or closing. Restricted to tag names, so
    /// "5 &lt; 7 and 9 &gt; 3" in plain text does not count as markup.
    /// </summary>
    private static readonly Regex MarkupTag = new(
        @"<\s*/?\s*(html|body|div|p|br|span|a|b|i|u|em|strong|font|img|table|tr|td|ul|ol|li|h[1-6]|blockquote|pre)\b[^<>]*>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>Elements whose content is never text a reader sees.</summary>
    private static readonly HashSet<string> Invisible = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "style", "head", "title", "meta", "link", "template", "noscript", "object", "embed", "iframe",
    };

    /// <summary>Elements that start on their own line.</summary>
    private static readonly HashSet<string> Block = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "li", "tr", "table", "ul", "ol", "blockquote", "pre", "section", "article",
        "header", "footer", "h1", "h2", "h3", "h4", "h5", "h6", "hr", "dl", "dt", "dd", "center", "address",
    };

    /// <summary>Block elements set off by an empty line, as paragraphs read.</summary>
    private static readonly HashSet<string> Paragraph = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "table", "blockquote", "pre", "h1", "h2", "h3", "h4", "h5", "h6",
    };

    /// <summary>Whether <paramref name="text"/> contains HTML markup rather than being plain text.</summary>
    public static bool LooksLikeHtml(string? text)
        => !string.IsNullOrEmpty(text) && text.Contains('<') && MarkupTag.IsMatch(text);

    /// <summary>
    /// The readable text of an HTML body: scripts, styles and the head dropped, line breaks kept where
    /// &lt;br&gt; and block elements put them, entities decoded, runs of spaces and of blank lines
    /// collapsed.
    /// </summary>
    public static string HtmlToPlainText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;

        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        var sb = new StringBuilder(html.Length / 2);
        Append(doc.DocumentNode, sb);

        // Each line is tidied on its own, then no more than one empty line is kept in a row.
        var lines = sb.ToString().Replace("\r", string.Empty).Split('\n')
            .Select(l => Regex.Replace(l, @"[ \t\u00A0]+", " ").Trim());
        var result = new StringBuilder();
        var blank = 0;
        foreach (var line in lines)
        {
            if (line.Length == 0)
            {
                if (result.Length > 0 && ++blank == 1) result.Append('\n');
                continue;
            }
            blank = 0;
            result.Append(line).Append('\n');
        }
        return result.ToString().Trim();
    }

    /// <summary>
    /// Plain text as an HTML fragment that shows the same: the text encoded, each line break a
    /// &lt;br/&gt;. No wrapping element is added, so the result can be put before or after other HTML.
    /// </summary>
    public static string PlainTextToHtml(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // Runs of spaces would collapse in HTML; every second one is kept as a non-breaking space.
        return string.Join("<br/>", lines.Select(l => WebUtility.HtmlEncode(l).Replace("  ", " &nbsp;")));
    }

    private static void Append(HtmlNode node, StringBuilder sb, bool preformatted = false)
    {
        switch (node.NodeType)
        {
            case HtmlNodeType.Comment:
                return;
            case HtmlNodeType.Text:
                // Markup whitespace (source line breaks, indentation) is a space, not a line break,
                // except inside <pre>, whose line breaks are the text's own.
                var text = WebUtility.HtmlDecode(((HtmlTextNode)node).Text);
                sb.Append(preformatted ? text : Regex.Replace(text, @"\s+", " "));
                return;
        }

        var name = node.Name;
        if (node.NodeType == HtmlNodeType.Element)
        {
            if (Invisible.Contains(name)) return;
            if (name.Equals("br", StringComparison.OrdinalIgnoreCase)) { sb.Append('\n'); return; }
            if (Block.Contains(name)) LineBreaks(sb, Paragraph.Contains(name) ? 2 : 1);
            if (name.Equals("td", StringComparison.OrdinalIgnoreCase) || name.Equals("th", StringComparison.OrdinalIgnoreCase))
                sb.Append(' ');
            if (name.Equals("li", StringComparison.OrdinalIgnoreCase)) sb.Append("• ");
            if (name.Equals("img", StringComparison.OrdinalIgnoreCase))
            {
                // An image with a description keeps it in the text, as a reader without images sees it.
                var alt = node.GetAttributeValue("alt", string.Empty).Trim();
                if (alt.Length > 0) sb.Append('[').Append(WebUtility.HtmlDecode(alt)).Append(']');
                return;
            }
        }

        var pre = preformatted || name.Equals("pre", StringComparison.OrdinalIgnoreCase);
        foreach (var child in node.ChildNodes)
            Append(child, sb, pre);

        if (node.NodeType == HtmlNodeType.Element && Block.Contains(name))
            LineBreaks(sb, Paragraph.Contains(name) ? 2 : 1);
    }

    /// <summary>
    /// Ends the text so far with at least <paramref name="count"/> line breaks, so nested or
    /// neighbouring blocks don't stack up empty lines.
    /// </summary>
    private static void LineBreaks(StringBuilder sb, int count)
    {
        var have = 0;
        for (var i = sb.Length - 1; i >= 0 && sb[i] is '\n' or ' '; i--)
            if (sb[i] == '\n') have++;
        for (; have < count; have++) sb.Append('\n');
    }
}
