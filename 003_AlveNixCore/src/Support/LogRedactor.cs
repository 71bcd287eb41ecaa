using System.Text;
using System.Text.RegularExpressions;

namespace AlveNix.Core.Support;

/// <summary>
/// What gets taken out of a log before it is put on the wire, and which lines never go at all.
///
/// <para>A line that carries mail content — a body marker such as <c>[Body]</c>, or a JSON body
/// field with a text value — is withheld whole. Any other line keeps its shape, with only the
/// values of sensitive keys and bearer credentials masked.</para>
/// </summary>
public static class LogRedactor
{
    /// <summary>The replacement token. One word, grep-able, never confusable with a real value.</summary>
    public const string Mask = "***";

    /// <summary>
    /// Declared but every regex below spells its options out.
    /// </summary>
    private const RegexOptions Opt = RegexOptions.Compiled | RegexOptions.CultureInvariant;

    /// <summary>
    /// Key names whose values are secrets. Compared normalised — case-folded, with <c>_ - .</c>
    /// removed — so <c>Access_Token</c>, <c>access-token</c> and <c>AccessToken</c> are one key.
    /// </summary>
    private static readonly string[] Keys =
    {
        "authorization", "password", "passwd", "refreshtoken", "token", "apikey", "secret", "pin"
    };

    /// <summary>
    /// A quoted JSON key and its value, quoted or bare.
    /// </summary>
    private static readonly Regex JsonPair = new(
        "\"(?<key>[A-Za-z0-9_.\\-]+)\"(?<sep>\\s*:\\s*)" +
        "(?<val>\"(?:[^\"\\\\]|\\\\.)*\"|[^,}\\]\\s]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// <c>Authorization:</c> / <c>Proxy-Authorization=</c> names the header, not the credential
    /// inside it. The scheme word, if any, is masked together with the credential.
    /// </summary>
    private static readonly Regex AuthHeader = new(
        "(?<key>(?<![A-Za-z0-9])(?:Proxy-)?Authorization)(?<sep>\\s*[:=]\\s*)" +
        "(?<q>[\"']?)(?<val>(?:[A-Za-z]+\\s+)?[^\\s\"',;&]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches key=value with the key not glued to a preceding word character, e.g. "password=abc"
    /// masks to "password=***".
    /// </summary>
    private static readonly Regex KeyEquals = new(
        "(?<key>(?<![A-Za-z0-9_.\\-])[A-Za-z0-9_.\\-]+)(?<sep>\\s*=\\s*)" +
        "(?<q>[\"']?)(?<val>(?:[A-Za-z]+\\s+(?![A-Za-z0-9_.\\-]+\\s*[:=]))?[^\\s\"'&,;)}\\]]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Unlike KeyEquals, a key straight after a quote is skipped, so JSON keys already handled by
    /// JsonPair are not matched again.
    /// </summary>
    private static readonly Regex KeyColon = new(
        "(?<key>(?<![A-Za-z0-9_.\\-\"])[A-Za-z0-9_.\\-]+)(?<sep>:[ \\t]*)" +
        "(?<q>[\"']?)(?<val>(?:[A-Za-z]+\\s+(?![A-Za-z0-9_.\\-]+\\s*[:=]))?[^\\s\"'&,;)}\\]]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Catches a bearer credential with no key at all, wherever it sits on the line.
    /// </summary>
    private static readonly Regex BearerAnywhere = new(
        "(?<![A-Za-z0-9])(?<key>Bearer)(?<sep>\\s+)" +
        "(?<val>[A-Za-z0-9\\-._~+/]+=*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Markers that introduce mail content on a log line. A line carrying one is withheld whole.
    /// </summary>
    private static readonly Regex BodyMarker = new(
        @"\[(?:Body|Preview|MailBody|MessageBody|MessageText|Snippet)\]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// JSON property names that carry a message's <b>content</b> rather than its account or size.
    /// Compared normalised, like <see cref="Keys"/>.
    /// </summary>
    /// <remarks>
    /// <c>messageCount</c>, <c>total</c> and <c>ok</c> are deliberately <b>not</b> here: a count
    /// carries no words from mail.
    /// </remarks>
    private static readonly string[] BodyJsonKeys =
    {
        "body", "bodytext", "htmlbody", "textbody", "plainbody",
        "preview", "snippet", "messagetext", "mailbody",
    };

    /// <summary>
    /// Whether a line carries mail content: a body marker, or a JSON body field whose value is a
    /// non-empty string.
    /// </summary>
    public static bool IsContentLine(string? line)
    {
        if (string.IsNullOrEmpty(line)) return false;
        if (BodyMarker.IsMatch(line)) return true;

        // Only body keys matter; any other key on the line is ignored.
        foreach (Match m in JsonPair.Matches(line))
        {
            if (Array.IndexOf(BodyJsonKeys, Normalise(m.Groups["key"].Value)) < 0) continue;

            var val = m.Groups["val"].Value;
            // null, "" and bare values such as numbers carry no words, so {"body":""} is logged
            // but {"body":"hi"} is withheld.
            if (val != "null" && val != "\"\"" && val.StartsWith('"')) return true;
        }
        return false;
    }

    /// <summary>
    /// Decide one line: <c>null</c> (withheld) if it carries mail content, otherwise the line
    /// with only key-named values masked.
    /// </summary>
    public static string? FilterLine(string? line)
    {
        if (IsContentLine(line)) return null;
        // IsContentLine returned false for null, and RedactLine turns null into an empty string.
        return RedactLine(line!);
    }

    /// <summary>
    /// Apply every mask rule to one line, leaving its shape intact.
    ///
    /// <para><b>Only</b> <see cref="IsSensitiveKey"/> names and bearer credentials are replaced.
    /// Everything else shows, so fields such as a <c>url</c> or a <c>status</c> stay readable.</para>
    /// </summary>
    public static string RedactLine(string line)
    {
        // A null line comes back as an empty string.
        if (string.IsNullOrEmpty(line)) return line ?? string.Empty;

        // JSON pairs first, so the quoted value is masked as a whole.
        line = JsonPair.Replace(line, m => IsSensitiveKey(m.Groups["key"].Value)
            ? $"\"{m.Groups["key"].Value}\"{m.Groups["sep"].Value}\"{Mask}\""
            : m.Value);

        // Before KeyEquals/KeyColon, so the header's whole value is masked here.
        line = AuthHeader.Replace(line, m => m.Groups["val"].Value == Mask ? m.Value
            : m.Groups["key"].Value + m.Groups["sep"].Value + m.Groups["q"].Value + Mask);
        line = KeyEquals.Replace(line, LogRedactor.MaskSensitiveAssignmentMatch);
        line = KeyColon.Replace(line, LogRedactor.MaskSensitiveAssignmentMatch);

        // Last, for credentials with no key at all.
        line = BearerAnywhere.Replace(line, m => $"{m.Groups["key"].Value}{m.Groups["sep"].Value}{Mask}");

        return line;
    }

    private static string MaskSensitiveAssignmentMatch(Match m)
    {
        var val = m.Groups["val"].Value;

        // Empty, or already masked by an earlier rule: leave it.
        if (val.Length == 0 || val.StartsWith(Mask, StringComparison.Ordinal))
            return m.Value;

        return IsSensitiveKey(m.Groups["key"].Value)
            ? m.Groups["key"].Value + m.Groups["sep"].Value + m.Groups["q"].Value + Mask
            : m.Value;
    }

    /// <summary>
    /// Redact a whole block of text line by line, dropping withheld lines.
    /// </summary>
    /// <remarks>
    /// Built with a <c>StringReader</c> loop, so a final line with no trailing newline is
    /// filtered like every other.
    /// </remarks>
    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;

        var sb = new StringBuilder(text.Length);
        using var reader = new StringReader(text);
        string? raw;
        // ReadLine handles \r\n and \n alike; output is always joined with \n.
        while ((raw = reader.ReadLine()) != null)
        {
            var kept = FilterLine(raw);
            if (kept != null) sb.Append(kept).Append('\n');
        }
        // The output always ends in a newline even if the input did not.
        return sb.ToString();
    }

    /// <summary>
    /// Whether a key names a secret: as a whole, by its last one or two segments, or by a
    /// camel-cased ending.
    /// </summary>
    public static bool IsSensitiveKey(string? key)
    {
        if (string.IsNullOrEmpty(key)) return false;

        var normalised = Normalise(key);
        foreach (var k in Keys)
            if (normalised == k) return true;

        // Dotted, dashed or underscored compounds (oauth.access_token, BackupSecret.Key) are
        // judged by their last segment, or their last two joined.
        var segs = key.Split('_', '-', '.');
        if (segs.Length > 1)
        {
            var tail = segs[^1].ToLowerInvariant();
            // Two segments joined catch e.g. "refresh_token" as "refreshtoken", and "api-key" as
            // "apikey".
            var tailPair = (segs[^2] + segs[^1]).ToLowerInvariant();
            foreach (var k in Keys)
                if (tail == k || tailPair == k) return true;
        }

        // A camel-cased key ending in one of these words (accessToken, userPassword) is a secret
        // when the ending starts a new word after a lowercase letter or a digit.
        foreach (var ending in CamelEndings)
            if (key.Length > ending.Length
                && key.EndsWith(ending, StringComparison.Ordinal)
                && IsWordBeforeEnding(key[key.Length - ending.Length - 1]))
                return true;

        return false;
    }

    /// <summary>
    /// Camel-cased word endings that make a key a secret.
    /// </summary>
    private static readonly string[] CamelEndings =
    {
        "Authorization", "Password", "Token", "ApiKey", "Secret", "Pin",
    };

    private static bool IsWordBeforeEnding(char c) => char.IsLower(c) || char.IsDigit(c);

    /// <summary>Case-fold the key and drop its separators.</summary>
    private static string Normalise(string key)
    {
        var sb = new System.Text.StringBuilder(key.Length);
        foreach (var c in key)
            if (c is not ('_' or '-' or '.'))
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }
}
