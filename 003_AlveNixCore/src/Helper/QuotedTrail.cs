using HtmlAgilityPack;
using System.Linq;

namespace AlveNix.Core.Helper;

/// <summary>Where an HTML body's quoted conversation trail starts — what a signature's block must insert before.</summary>
public static class QuotedTrail
{
    /// <summary>
    /// Index where a quoted reply starts: an "On ... wrote:" attribution line ahead of the first
    /// blockquote, else an Outlook-style div carrying a From: header, else the blockquote itself.
    /// -1 when there's no trail to anchor a signature against (the body is all fresh, unquoted content).
    /// </summary>
    public static int FindStart(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return -1;
        var bq = html.IndexOf("<blockquote", StringComparison.OrdinalIgnoreCase);
        // bq of 0 also returns -1: a body that starts with a quote has no fresh content before it
        // to place a signature into.
        if (bq <= 0) return -1;   // no trail, or a quote at the very start — nothing to anchor to

        var head = html[..bq];
        var anchor = -1;

        // Only the last "On " ahead of the quote counts, and only when "wrote:" follows it
        // somewhere before the blockquote.
        var wrote = head.LastIndexOf("On ", StringComparison.OrdinalIgnoreCase);
        while (wrote > 0 && char.IsLetterOrDigit(head[wrote - 1]))
            wrote = head.LastIndexOf("On ", wrote - 1, StringComparison.OrdinalIgnoreCase);
        if (wrote >= 0 && head[wrote..].Contains("wrote:", StringComparison.OrdinalIgnoreCase))
            anchor = wrote;

        if (anchor < 0)
        {
            var div = head.LastIndexOf("<div", StringComparison.OrdinalIgnoreCase);
            // Only tried when no attribution line was found; the From: must sit after the last
            // <div before the quote.
            if (div >= 0 && head[div..].Contains("From:", StringComparison.OrdinalIgnoreCase)) anchor = div;
        }

        // Falls back to the blockquote tag itself when neither attribution form is present.
        var insertAt = anchor >= 0 ? anchor : bq;

        // Step back onto a <br> found in the few characters just before the insert point, so the signature
        // goes in ahead of the line break that introduces the trail. Only a bounded window is scanned.
        if (insertAt >= 10)
        {
            const int window = 10;
            var lo = insertAt - window;
            // Example: with insertAt 50, only html[40..50] is searched, so a <br> further back is
            // ignored.
            var p = html[lo..insertAt].LastIndexOf("<br", StringComparison.OrdinalIgnoreCase);
            if (p >= 0) insertAt = lo + p;
        }

        return insertAt;
    }

    /// <summary>
    /// Folds a message body's quoted history — a <c>gmail_quote</c> element, else an Outlook
    /// <c>divRplyFwdMsg</c>/<c>appendonsend</c> element, else the first <c>&lt;blockquote&gt;</c> together with
    /// its preceding "wrote:"/"From:" attribution line — into a collapsed
    /// <c>&lt;details class="mx-quoted"&gt;</c> block. A body that is already folded, has no trail, or has no
    /// readable text ahead of the trail is returned unchanged.
    /// </summary>
    public static string FoldForReading(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)
            || html.IndexOf('<') < 0) return html ?? string.Empty;

        HtmlDocument doc = new() { OptionFixNestedTags = false };
        doc.LoadHtml(html);

        var all = doc.DocumentNode.Descendants().Where(n => n.NodeType == HtmlNodeType.Element).ToList();
        // A body that was already folded is returned as it came in, so calling this twice never
        // nests a second details block.
        if (all.Any(n => n.Name == "details" && n.HasClass("mx-quoted"))) return html;   // already folded

        // The order is a priority: a gmail_quote anywhere wins over an earlier Outlook div, and
        // that over any blockquote.
        var trailTop = all.FirstOrDefault(n => HasClassToken(n, "gmail_quote"))
                       ?? all.FirstOrDefault(n => n.Id is "divRplyFwdMsg" or "appendonsend")
                       ?? all.FirstOrDefault(n => n.Name == "blockquote");

        // Walk back over the attribution line into the quoted block — but ONLY for the blockquote-based
        // match: gmail_quote/divRplyFwdMsg/appendonsend already contain their own attribution line, so
        // never walk backward off one of those into an unrelated sibling. A <br> alone is not a stopping
        // point on the blockquote walk.
        bool IsBreak(HtmlNode n) => n.Name is "br" or "ul" or "ol" or "hr" or "div" or "p" or "blockquote" or "table";
        // Nothing to fold means the exact input string comes back, not reserialized HTML.
        if (trailTop is null) return html;
        var boundary = trailTop;
        if (trailTop.Name == "blockquote")
        {
            for (HtmlNode? s = trailTop.PreviousSibling; s is not null; s = s.PreviousSibling)
            {
                // A sibling holding only whitespace, entities such as &nbsp; or a <br> is skipped,
                // so blank lines between attribution and quote don't stop the walk.
                var t = HtmlEntity.DeEntitize(s.InnerText ?? "").Trim();
                if (t.Length == 0 || s.Name == "br") continue;
                // a "wrote:"/"From:"-bearing attribution line
                if (t.Contains("wrote:", StringComparison.OrdinalIgnoreCase)
                    || t.Contains("From:", StringComparison.OrdinalIgnoreCase))
                {
                    boundary = s;
                    break;
                }
                // The first non-blank sibling decides; if it has no attribution text the fold
                // starts at the blockquote alone.
                break;   // unrelated prior content — nothing to fold paired with this quote
            }

            // Pull in the rest of the attribution line's inline run, up to the previous block-level break.
            if (boundary != trailTop)
            {
                while (boundary.PreviousSibling is { } p && !IsBreak(p)) boundary = p;
            }
        }

        System.Text.StringBuilder pre = new();
        foreach (var node in doc.DocumentNode.DescendantsAndSelf())
        {
            // Document order means every text node reached before the boundary is readable text
            // above the trail.
            if (node == boundary) break;
            // Styling metadata never reads as human text — without this guard a message whose OWN markup is
            // a <style>/<script>/<head> block trips the emptiness check below on content that was never
            // actually visible.
            if (node.NodeType == HtmlNodeType.Text
                && !node.Ancestors().Any(a => a.Name is "style" or "script" or "head" or "title"))
                pre.Append(node.InnerText);
        }

        // No human-readable content before the attribution → nothing to fold (an all-image message, say).
        if (HtmlEntity.DeEntitize(pre.ToString()).Trim().Length == 0) return html;

        // Everything from the boundary to the end of its parent moves into details, including
        // content after the quote at that level.
        var parent = boundary.ParentNode;
        var details = doc.CreateElement("details");
        details.AddClass("mx-quoted");
        var summary = doc.CreateElement("summary");
        summary.AppendChild(doc.CreateTextNode("Show quoted text"));
        details.AppendChild(summary);
        parent.InsertBefore(details, boundary);
        // NextSibling is read before Remove, since the node loses its siblings once detached.
        for (var cur = boundary; cur is not null;)
        {
            var next = cur.NextSibling;
            cur.Remove();
            details.AppendChild(cur);
            cur = next;
        }

        // The result is HtmlAgilityPack's serialization, so markup may differ slightly from the
        // input even outside the fold.
        return doc.DocumentNode.OuterHtml;
    }

    /// <summary>
    /// The composer-side sibling of <see cref="FindStart"/> — where a freshly inserted signature block
    /// belongs in an already-open reply/forward draft: ahead of any quoted trail rather than blindly
    /// appended past it. Idempotent: a signature whose serialized form is already present verbatim is
    /// left alone, so re-applying it never stacks a second copy.
    /// </summary>
    public static string WithSignature(string? currentBody, string? signatureHtml)
    {
        currentBody ??= string.Empty;
        if (string.IsNullOrWhiteSpace(signatureHtml)) return currentBody;
        // An empty draft gets the signature after two blank lines, leaving room to type above it.
        if (string.IsNullOrWhiteSpace(currentBody)) return "<br/><br/>" + signatureHtml;
        // Ordinal and verbatim: a signature reformatted by the editor is not recognised and will
        // be inserted again.
        if (currentBody.Contains(signatureHtml, StringComparison.Ordinal)) return currentBody;

        var insertAt = FindStart(currentBody);
        // The trailing <br/> keeps the signature from running straight into the quoted trail.
        if (insertAt > 0) return currentBody[..insertAt] + "<br/><br/>" + signatureHtml + "<br/>" + currentBody[insertAt..];
        // FindStart never returns 0, so this branch is not reached from it today.
        if (insertAt == 0) return "<br/><br/>" + signatureHtml + currentBody;
        return currentBody + "<br/><br/>" + signatureHtml;                       // a fresh (unquoted) draft: just a trailing block
    }

    // true iff the node's class attribute contains `cls` as a WHOLE token (class lists are
    // space-separated, e.g. class="gmail_quote gmail_quote_container") — never a substring match.
    internal static bool HasClassToken(HtmlNode n, string cls)
        => n.GetAttributeValue("class", "").Split([' '], StringSplitOptions.None).Contains(cls);
}
