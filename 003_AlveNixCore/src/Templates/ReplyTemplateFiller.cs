using System.Net.Mail;
using System.Text.RegularExpressions;
using AlveNix.Core.Helper;

namespace AlveNix.Core.Templates;

/// <summary>
/// Fills a reply template from the recipient and the signed-in details. Pure — no I/O, no clock — so
/// the same code serves the app and its tests.
/// </summary>
public static partial class ReplyTemplateFiller
{
    /// <summary>
    /// `{Field}` or `{Field|fallback}` — the fallback is what is used when the field has nothing in it.
    /// A fallback holds no braces, so a malformed template cannot eat the field after it.
    /// </summary>
    [GeneratedRegex(@"\{(FirstName|LastName|Name|MyName|MyFirstName|Company)(?:\|([^{}]*))?\}", RegexOptions.IgnoreCase)]
    private static partial Regex FieldRegex();

    /// <summary>`to` is a raw recipient line; `myName` the signed-in person's display name (or null).</summary>
    public static string Fill(string? text, string? to, string? myName, string? company)
    {
        var (first, last, full) = NameOf(FirstRecipient(to));
        var (myFirst, _, myFull) = NameOf(myName);

        return FieldRegex().Replace(text ?? "", m =>
        {
            // Lower-cased so {firstname} and {FirstName} match alike, as the case-insensitive
            // pattern allows.
            string? value = m.Groups[1].Value.ToLowerInvariant() switch
            {
                "firstname" => first,
                "lastname" => last,
                "name" => full,
                "myname" => myFull,
                "myfirstname" => myFirst,
                "company" => company,
                _ => null,
            };
            // Whitespace-only counts as empty; with no fallback, Groups[2] is empty and the token
            // vanishes. Example: "Hi {FirstName|there}" with no name gives "Hi there".
            return string.IsNullOrWhiteSpace(value) ? m.Groups[2].Value : value!;
        });
    }

    /// <summary>Put a reply above what is already in the compose body while keeping the body's own kind.</summary>
    public static string PutAbove(string? body, string text, bool plainTextEditor)
    {
        var existing = body ?? string.Empty;
        // An empty body defers to the editor flag; otherwise a non-HTML body stays plain so HTML
        // is not mixed into text.
        bool plain = plainTextEditor || (existing.Length > 0 && !HtmlTextHelper.LooksLikeHtml(existing));

        if (!plain)
        {
            var result = HtmlTextHelper.PlainTextToHtml(text);
            return string.IsNullOrWhiteSpace(existing) ? result : result + "<br/><br/>" + existing;
        }

        return string.IsNullOrWhiteSpace(existing) ? text : text + "\n\n" + existing;
    }

    /// <summary>The first person addressed, so replying to a list still greets one person by name.</summary>
    private static string? FirstRecipient(string? to)
    {
        if (string.IsNullOrWhiteSpace(to))
        {
            return null;
        }

        // Commas inside a quoted display name also split here, so such a name is cut at its first
        // comma.
        var first = to.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim();
        if (string.IsNullOrEmpty(first))
        {
            return null;
        }

        // Everything before the angle bracket is the name, quotes and all. A display name is free text,
        // so ordinary punctuation is valid and has to survive — only the quotes themselves are stripped.
        int at = first.IndexOf('<');
        // A '<' at index 0 or none at all means there is nothing before the address to use as a
        // name.
        if (at <= 0)
        {
            return null; // no display name — only a bare address
        }

        // Spaces and quotes trimmed; whatever is left and holds no address is the name.
        var displayName = first[..at].Trim().Trim('"', '\'').Trim();
        // A text containing '@' is an address written as a name, so it is not greeted.
        if (displayName.Length == 0 || displayName.Contains('@'))
        {
            return null;
        }

        return displayName;
    }

    private static (string? First, string? Last, string? Full) NameOf(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return (null, null, null);
        }

        var parts = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Single word: first and full are that word, last is null. Example: "Ana Maria Ruiz" gives
        // Ana, Ruiz, "Ana Maria Ruiz"; runs of spaces collapse.
        return (parts[0], parts.Length > 1 ? parts[^1] : null, string.Join(' ', parts));
    }
}
