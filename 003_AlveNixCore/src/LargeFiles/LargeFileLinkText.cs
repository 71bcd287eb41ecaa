using System.Net;
using AlveNix.Core.Helper;

namespace AlveNix.Core.LargeFiles;

/// <summary>
/// The text that goes into the message in place of the file: a link to the file rather
/// than the file.
/// </summary>
public static class LargeFileLinkText
{
    /// <summary><c>2.4 GB</c> rather than <c>2576980377 B</c>: this is the one number in
    /// the message a person reads before downloading, and bytes make them do the sum
    /// themselves.</summary>
    public static string Size(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):0.#} GB",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):0.#} MB",
        _ => $"{Math.Max(1L, bytes / (1L << 10))} KB"
    };

    /// <summary>
    /// Expiry is shown to the day, in the local time zone of the machine building the message. Size
    /// gives "1.5 GB" for 1610612736 bytes and "1 KB" for anything under a kilobyte.
    /// </summary>
    public static string Plain(LargeFileLink l)
        => $"📎 {l.FileName} ({Size(l.SizeBytes)}) — download until {l.ExpiresAt.ToLocalTime():d MMM yyyy}:\n{l.Url}";

    /// <summary>
    /// The URL and file name are HTML-encoded because both come from outside. The size text is only
    /// digits and a unit.
    /// </summary>
    public static string Html(LargeFileLink l)
        => "<p style=\"margin:8px 0;padding:10px 12px;border:1px solid #dadce0;border-radius:8px;font-family:Segoe UI,Arial,sans-serif\">"
         + $"📎 <a href=\"{WebUtility.HtmlEncode(l.Url)}\">{WebUtility.HtmlEncode(l.FileName)}</a>"
         + $" <span style=\"color:#5f6368\">({Size(l.SizeBytes)}) — download until {l.ExpiresAt.ToLocalTime():d MMM yyyy}</span>"
         + "</p>";

    /// <summary>
    /// Put the link above the rest of the body, so the person reads it first and not
    /// buried underneath the quoted history.
    /// </summary>
    public static string Insert(string body, LargeFileLink link, bool plainTextEditor)
    {
        // A null body is treated as empty.
        var b = body ?? string.Empty;
        // An empty body counts as HTML unless the editor is plain text, so a fresh rich-editor
        // message gets the HTML block.
        bool plain = plainTextEditor || (b.Length > 0 && !Helper.HtmlTextHelper.LooksLikeHtml(b));

        if (plain)
            return string.IsNullOrWhiteSpace(b) ? Plain(link) : Plain(link) + "\n\n" + b;

        // No separator is added; the block is a paragraph, so it already sits on its own line
        // above the body.
        return Html(link) + b;
    }
}
