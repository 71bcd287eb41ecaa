using System.Security.Cryptography;
using System.Text.RegularExpressions;
using MimeKit;

namespace AlveNix.Core.Helper;

/// <summary>
/// Makes pasted/dropped images send like every other mail client.
///
/// The rich-text editor embeds an image as <c>&lt;img src="data:image/png;base64,…"&gt;</c>; many readers
/// block or drop a <c>data:</c> URI inside a message, so the reader shows nothing. The fix is to lift each
/// image out of the HTML and attach it to the MIME entity it belongs to, then point the tag at that entity
/// with <c>src="cid:…"</c>. MimeKit then writes the whole message as <c>multipart/related</c>, which mail
/// clients display inline.
/// </summary>
public static class InlineImages
{
    // src="data:image/…;base64,…" — the only form the composer ever produces.
    private static readonly Regex DataImageSrc = new(
        @"(?<attr>\bsrc\s*=\s*)(?<q>[""'])data:(?<type>image/[a-z0-9.+-]+);base64,(?<data>[a-z0-9+/=\s]+)\k<q>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Moves every <c>data:image/*</c> <c>src</c> in the builder's HTML body onto a linked resource and
    /// rewrites the reference to the resource's cid:. Same bytes appearing twice become one attachment.
    /// </summary>
    /// <returns>How many distinct images were embedded (0 when there was nothing to do).</returns>
    public static int EmbedDataImages(BodyBuilder builder)
    {
        // An empty or null body and a body without any data:image/ text both return 0 before the
        // regex runs, so a plain message is never rewritten.
        var html = builder.HtmlBody;
        if (string.IsNullOrEmpty(html) || html.IndexOf("data:image/", StringComparison.OrdinalIgnoreCase) < 0) return 0;

        // Keyed by a hash of the decoded bytes, not the base64 text, so the same picture pasted
        // twice with different line wrapping still becomes one linked resource.
        var byHash = new Dictionary<string, string>(); // content sha256 → content-id
        var added = 0;

        builder.HtmlBody = DataImageSrc.Replace(html, m =>
        {
            byte[] bytes;
            try
            {
                // The editor may wrap long base64 across lines, and FromBase64String accepts
                // whitespace only in limited places, so all whitespace is stripped first.
                bytes = Convert.FromBase64String(Regex.Replace(m.Groups["data"].Value, @"\s+", ""));
            }
            catch (FormatException)
            {
                return m.Value; // not really an image — leave the markup alone rather than break the message
            }

            var hash = Convert.ToHexString(SHA256.HashData(bytes));
            if (!byHash.TryGetValue(hash, out var contentId))
            {
                var mime = ContentType.Parse(m.Groups["type"].Value.ToLowerInvariant());
                // Names run image1, image2 in order of first appearance; "svg+xml" gives the
                // extension "svg" because only the part before '+' is kept.
                var name = $"image{++added}.{mime.MediaSubtype.Split('+')[0]}";
                var part = builder.LinkedResources.Add(name, bytes, mime);
                // The content id comes from the Message-ID generator with no sender, so it always
                // carries the reserved fallback domain rather than the machine name.
                part.ContentId = contentId = OutgoingMail.NewMessageId();
                byHash[hash] = contentId;
            }

            var q = m.Groups["q"].Value;
            // The original quote character is reused, so the tag keeps the same attribute syntax
            // it had.
            return $"{m.Groups["attr"].Value}{q}cid:{contentId}{q}";
        });

        return added;
    }
}
