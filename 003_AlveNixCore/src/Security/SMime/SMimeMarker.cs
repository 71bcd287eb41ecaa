/*
 * Puts a message's S/MIME status at the start of an HTML body as an HTML comment holding
 * base64-encoded JSON, and parses it back. Wrap and Read must agree on the delimiters and on the
 * property names t and w. Read returns null when the marker is missing, has no closing delimiter,
 * or cannot be decoded.
 */
using System.Text;
using System.Text.Json;

namespace AlveNix.Core.Security.SMime;

/// <summary>
/// Stores a message's S/MIME status as a marker at the start of its HTML body, and reads it back.
/// </summary>
public static class SMimeMarker
{
    private const string Open = "<!--mx-smime ";
    private const string Close = "-->";

    public static string Wrap(SMimeStatus status, string html)
    {
        var json = JsonSerializer.Serialize(new { t = status.Text, w = status.IsWarning });
        // The base64 alphabet has no '-' or '>', so the status text can never contain the closing
        // delimiter. The first "-->" after Open always ends the marker.
        return Open + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) + Close + html;
    }

    public static (string Text, bool Warning)? Read(string? body)
    {
        if (body == null || !body.StartsWith(Open, StringComparison.Ordinal))
            return null;
        var end = body.IndexOf(Close, Open.Length, StringComparison.Ordinal);
        if (end < 0)
            return null;
        try
        {
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(
                Convert.FromBase64String(body[Open.Length..end])));
            return (doc.RootElement.GetProperty("t").GetString() ?? "",
                    doc.RootElement.GetProperty("w").GetBoolean());
        }
        catch
        {
            return null;
        }
    }
}
