using System.Net;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace AlveNix.Core.Helper;

/// <summary>
/// Sanitization and Content-Security-Policy <c>&lt;meta&gt;</c> tags for the in-app HTML
/// views, where untrusted mail is rendered. The cleaners drop elements that can act rather
/// than render, <c>on*</c> handler attributes and script URLs.
/// </summary>
public static class EmailHtmlSafety
{
    // Shared by all policies. WebView2 blocks `javascript:` and `data:text/html`
    // navigation regardless, but not a real <iframe> pointed at them — object/frame-src
    // close that path independently. base-uri: <base href> only moves what relative URLs
    // resolve against. form-action closes the submit-only door.
    private const string CommonDirectives =
        "object-src 'none'; frame-src 'none'; child-src 'none'; worker-src 'none'; form-action 'none'; base-uri 'none'";

    /// <summary>
    /// Reading-pane policy: no scripts, plus the shared directives. Images and other
    /// remote content may still load.
    /// </summary>
    public const string ReadingPolicy =
        "script-src 'none'; " + CommonDirectives;

    /// <summary>
    /// The reading policy with every remote source shut as well: <c>default-src 'none'</c>,
    /// and images, media, fonts and styles only from inline, <c>data:</c>, <c>cid:</c> or
    /// <c>blob:</c> sources. For bodies that don't reach for a remote file
    /// (see <see cref="HasRemoteContent"/>).
    /// </summary>
    public const string ReadingPolicyNoRemote =
        ReadingPolicy +
        "; default-src 'none'; img-src data: cid: blob:; media-src data: blob:; font-src data:; style-src 'unsafe-inline' data:";

    public static string ReadingPolicyMeta => Meta(ReadingPolicy);
    public static string ReadingPolicyNoRemoteMeta => Meta(ReadingPolicyNoRemote);

    /// <summary>Whether a message body actually reaches for a remote file.</summary>
    public static bool HasRemoteContent(string? html)
        => !string.IsNullOrEmpty(html) && s_remoteResource.IsMatch(html);

    /// <summary>Remote URL in a position where it would be loaded as a file rather than read
    /// as text.</summary>
    static readonly Regex s_remoteResource = new(
        @"(?i)(?:\bsrc\s*=\s*[""']?\s*|\bbackground\s*=\s*[""']?\s*|url\(\s*[""']?\s*|<link\b[^>]*\bhref\s*=\s*[""']?\s*)(?:https?:)?//",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The rich editor's document policy: only scripts carrying this document's
    /// <paramref name="nonce"/> run, plus the shared directives. The nonce is fresh per
    /// document — see <see cref="NewNonce"/>.
    /// </summary>
    public static string EditorPolicyMeta(string nonce)
        => Meta($"script-src 'nonce-{nonce}'; {CommonDirectives}");

    /// <summary>A fresh nonce, embedded in both the CSP and the injected &lt;script&gt;.</summary>
    /// <remarks>
    /// 18 bytes from the cryptographic random generator, base64-encoded. Minted per
    /// document, so one window's value cannot vouch for another's.
    /// </remarks>
    public static string NewNonce()
        => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(18));

    /// <summary>
    /// Puts the reading policy's meta tag just inside the document's <c>&lt;head&gt;</c>.
    /// A document without one gets a <c>&lt;head&gt;</c> holding the tag in front of it.
    /// </summary>
    public static string WithReadingPolicy(string? html)
    {
        html ??= string.Empty;
        // Only a bare "<head>" tag at the document start, after an optional doctype and <html> tag,
        // matches. Any other head counts as absent and gets a new head put in front of the document.
        var start = Regex.Match(html, @"^\s*(?:<!doctype[^>]*>\s*)?(?:<html\b(?:[^>""']|""[^""]*""|'[^']*')*>\s*)?<head>",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        int head = start.Success ? start.Index + start.Length - "<head>".Length : -1;
        return head < 0
            ? "<head>" + ReadingPolicyMeta + "</head>" + html
            : html.Insert(head + "<head>".Length, ReadingPolicyMeta);
    }

    /// <summary>
    /// The policy is inserted without encoding, so it must never contain a double quote.
    /// </summary>
    static string Meta(string policy)
        => "<meta http-equiv=\"Content-Security-Policy\" content=\"" + policy + "\">";

    /// <summary>Elements the reading pane drops. <c>&lt;link&gt;</c> is handled apart, so
    /// stylesheet links can stay.</summary>
    static readonly HashSet<string> s_droppedForReading = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "noscript", "meta", "base", "iframe", "frame", "frameset",
        "object", "embed", "applet", "template", "portal",
    };

    /// <summary>
    /// Reading-pane cleaning: drops <see cref="s_droppedForReading"/>, keeps stylesheet links,
    /// and leaves form controls visible but inert.
    /// </summary>
    public static string CleanReadingHtml(string? html)
        => Clean(html, s_droppedForReading, keepStylesheets: true, disableFormControls: true);

    /// <summary>
    /// Reply/forward quoted history.
    /// </summary>
    public static string CleanQuotedHtml(string? html)
        => Clean(html, s_droppedElements, keepStylesheets: false);

    // disableFormControls, true only for the reading pane, leaves form fields visible but
    // inert; form-action 'none' already blocks any submit.
    static string Clean(string? html, HashSet<string> dropped, bool keepStylesheets,
        bool disableFormControls = false)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;

    // Nested tags are kept as written rather than repaired, so the output keeps the source's
    // structure.
    var doc = new HtmlDocument { OptionFixNestedTags = false };
    doc.LoadHtml(html);

    // Comments go whole; elements are checked below.
    foreach (var node in doc.DocumentNode.Descendants().ToList())
    {
        // Comments go before any other check, so no comment content survives either cleaning.
        if (node.NodeType == HtmlNodeType.Comment) { node.Remove(); continue; }
        if (node.NodeType != HtmlNodeType.Element) continue;

        // <link> goes unless it is a stylesheet and this caller keeps those.
        bool stylesheet = node.Name.Equals("link", StringComparison.OrdinalIgnoreCase)
            && keepStylesheets
            && string.Equals(node.GetAttributeValue("rel", "").Trim(), "stylesheet", StringComparison.OrdinalIgnoreCase);

        // Link is tested by name separately, since the reading set leaves it out so that
        // stylesheets can stay.
        if (dropped.Contains(node.Name) || (node.Name.Equals("link", StringComparison.OrdinalIgnoreCase) && !stylesheet))
        {
            node.Remove();
            continue;
        }

        // Copied for the same reason: attributes are removed while iterating.
        foreach (var attr in node.Attributes.ToList())
        {
            // Any attribute whose name starts with "on" goes, not only known handlers. http-equiv
            // goes from every element, not just meta.
            if (attr.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase) ||
                attr.Name.Equals("http-equiv", StringComparison.OrdinalIgnoreCase) ||
                attr.Name.Equals("formtarget", StringComparison.OrdinalIgnoreCase) ||
                (s_urlAttributes.Contains(attr.Name) && IsScriptUrl(attr.Value)))
                attr.Remove();
        }

        // Only elements that survived the drop step reach here, which in practice means the
        // reading pane, since quoted history drops these controls outright.
        if (disableFormControls && s_formControls.Contains(node.Name))
        {
            // A password field goes entirely; the other controls stay visible but inert.
            if (node.Name.Equals("input", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(node.GetAttributeValue("type", "").Trim(), "password", StringComparison.OrdinalIgnoreCase))
            {
                node.Remove();
                continue;
            }

            // "disabled" covers buttons and selects, "readonly" covers text fields, and tabindex
            // -1 keeps the controls out of keyboard focus.
            node.SetAttributeValue("disabled", "disabled");
            node.SetAttributeValue("readonly", "readonly");
            node.SetAttributeValue("tabindex", "-1");
        }
    }

    return doc.DocumentNode.OuterHtml;
    }

    // Script-capable URL schemes, including `data:text/html`/`application/*`/`image/svg`;
    // a data:image/png stays untouched. Whitespace/control chars are stripped first: the scheme
    // check runs against the *decoded* attribute value, and browsers tolerate embedded
    // whitespace in a URL scheme (`java\nscript:` still executes) once normalized.
    internal static bool IsScriptUrl(string? value)
    {
        // Empty or null values are not URLs that can run script.
        if (string.IsNullOrEmpty(value)) return false;
        // Entity-decoded first, so "&#106;avascript:" is caught. Stripping whitespace and control
        // characters and lowercasing turns "Java\tScript:x" into "javascript:x".
        var normalized = new string(WebUtility.HtmlDecode(value)
            .Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray())
            .ToLowerInvariant();

        // A prefix check on the normalised value, so letter case and padding no longer matter.
        return normalized.StartsWith("javascript:") ||
               normalized.StartsWith("vbscript:") ||
               normalized.StartsWith("livescript:") ||
               normalized.StartsWith("data:text/html") ||
               normalized.StartsWith("data:application/") ||
               normalized.StartsWith("data:image/svg");
    }

    /// <summary>Attributes whose value is a URL, checked with <see cref="IsScriptUrl"/>.</summary>
    static readonly HashSet<string> s_urlAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "href", "src", "action", "formaction", "xlink:href", "background", "poster", "lowsrc", "dynsrc", "srcset", "data", "ping",
    };

    /// <summary>
    /// Only the reading pane uses this set, to keep these controls visible but inert.
    /// </summary>
    static readonly HashSet<string> s_formControls = new(StringComparer.OrdinalIgnoreCase)
    {
        "input", "textarea", "select", "button", "option", "fieldset",
    };

    /// <summary>
    /// The quoted-history set also drops form and its controls, and every link, stylesheets
    /// included.
    /// </summary>
    static readonly HashSet<string> s_droppedElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "noscript", "meta", "base", "link", "iframe", "frame", "frameset",
        "object", "embed", "applet", "form", "input", "button", "select", "textarea",
        "template", "portal",
    };
}
