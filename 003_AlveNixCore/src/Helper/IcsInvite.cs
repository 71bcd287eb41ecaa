/*
 * Builds and reads iCalendar text for calendar events. BuildRequest and BuildReply both start from
 * Begin, which writes the VCALENDAR header with the METHOD line, then emit VEVENT properties
 * through Prop, with Escape for text values and Param for parameter values. AppendMarker hides the
 * finished ICS inside an HTML body as a base64 comment, ExtractMarker recovers the last such
 * marker, and StripMarker removes every marker. Parse unfolds lines, splits each one into name,
 * parameters and value, and gathers the first VEVENT into a Parsed record, which BuildReply then
 * takes as its invite. UidFor and EventIdFromUid map an event id to a UID and back.
 */
using System.Globalization;
using System.Text;

namespace AlveNix.Core.Helper;

/// <summary>
/// RFC 5545 (iCalendar) support for events: building METHOD:REQUEST / CANCEL /
/// REPLY data, embedding it in an HTML body as a marker and parsing an
/// invitation back.
/// </summary>
public static class IcsInvite
{
    public const string UidPrefix = "telnotor-event-";

    public const string UidSuffix = "@telnotor.example";

    private const string MarkerStart = "<!--mx-ics:";

    private const string MarkerEnd = "-->";

    /// <summary>
    /// The id is written in invariant decimal between the prefix and suffix, so
    /// EventIdFromUid(UidFor(42)) returns 42.
    /// </summary>
    public static string UidFor(long eventId) => $"{UidPrefix}{eventId}{UidSuffix}";

    /// <summary>Embed the ICS in the HTML as a base64 HTML comment.</summary>
    public static string AppendMarker(string html, string ics) =>
        html + MarkerStart + Convert.ToBase64String(Encoding.UTF8.GetBytes(ics)) + MarkerEnd;

    /// <summary>Recover the ICS embedded in an HTML body, or null when there is none.</summary>
    public static string ExtractMarker(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return null;
        }

        // LastIndexOf means that when a body holds several markers, for example after quoting an
        // earlier message, the last one wins.
        var start = html.LastIndexOf(MarkerStart, StringComparison.Ordinal);
        if (start < 0)
        {
            return null;
        }

        // The end search starts after the opening text, so a "-->" that appears earlier in the
        // HTML cannot end this marker.
        var end = html.IndexOf(MarkerEnd, start + MarkerStart.Length, StringComparison.Ordinal);
        if (end < 0)
        {
            return null;
        }

        try
        {
            // Text that is not valid base64 throws FormatException, which is caught below and
            // reported as no marker.
            return Encoding.UTF8.GetString(Convert.FromBase64String(
                html.Substring(start + MarkerStart.Length, end - start - MarkerStart.Length)));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Remove every embedded marker from the HTML.</summary>
    public static string StripMarker(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            // A null body comes back as an empty string, and an empty body comes back unchanged.
            return html ?? string.Empty;
        }

        while (true)
        {
            // Each pass removes the first complete marker and then scans again from the start; a
            // marker with no closing "-->" stays in place and ends the loop.
            var start = html.IndexOf(MarkerStart, StringComparison.Ordinal);
            if (start < 0)
            {
                return html;
            }

            var end = html.IndexOf(MarkerEnd, start + MarkerStart.Length, StringComparison.Ordinal);
            if (end < 0)
            {
                return html;
            }

            // The removed span runs from the marker start through the last character of "-->".
            html = html.Remove(start, end + MarkerEnd.Length - start);
        }
    }

    public static long? EventIdFromUid(string uid)
    {
        if (uid == null || !uid.StartsWith(UidPrefix, StringComparison.OrdinalIgnoreCase) ||
            !uid.EndsWith(UidSuffix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // NumberStyles.None rejects signs and whitespace, so a middle part of "-5" or " 5", or a
        // value too large for long, yields null.
        return long.TryParse(uid.Substring(UidPrefix.Length, uid.Length - UidPrefix.Length -
            UidSuffix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : null;
    }

    /// <summary>METHOD:REQUEST (invite / update), METHOD:CANCEL (cancellation) or
    /// METHOD:REPLY (an attendee's answer) as a complete VCALENDAR.</summary>
    public static string BuildRequest(
        string method,
        string uid,
        int sequence,
        string organizerEmail,
        string organizerName,
        IEnumerable<string> attendeeEmails,
        DateTime startUtc,
        DateTime endUtc,
        string summary,
        string location,
        string description)
    {
        // The method string goes into the METHOD line exactly as given.
        var sb = Begin(method);
        sb.Append("BEGIN:VEVENT\r\n");
        Prop(sb, "UID", uid);
        Prop(sb, "SEQUENCE", sequence.ToString(CultureInfo.InvariantCulture));
        // DTSTAMP is the build time, so two builds of the same event never produce identical text.
        Prop(sb, "DTSTAMP", Utc(DateTime.UtcNow));
        Prop(sb, "DTSTART", Utc(startUtc));
        Prop(sb, "DTEND", Utc(endUtc));
        Prop(sb, "SUMMARY", Escape(summary));
        // SUMMARY is always written, while LOCATION and DESCRIPTION are left out when blank.
        if (!string.IsNullOrWhiteSpace(location))
        {
            Prop(sb, "LOCATION", Escape(location));
        }

        if (!string.IsNullOrWhiteSpace(description))
        {
            Prop(sb, "DESCRIPTION", Escape(description));
        }

        // CN falls back to the email when no name is given; Param quotes it when it contains a
        // delimiter.
        Prop(sb, "ORGANIZER;CN=" + Param(organizerName ?? organizerEmail), "mailto:" + organizerEmail);
        // Blank entries are skipped, and addresses that differ only in case are collapsed to their
        // first spelling. CN keeps the untrimmed text while the mailto value is trimmed.
        foreach (var attendee in attendeeEmails.Where(e => !string.IsNullOrWhiteSpace(e)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            Prop(sb, "ATTENDEE;CUTYPE=INDIVIDUAL;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN=" +
                 Param(attendee), "mailto:" + attendee.Trim());
        }

        // Only the exact upper-case "CANCEL" gives CANCELLED; every other method gives CONFIRMED.
        Prop(sb, "STATUS", method == "CANCEL" ? "CANCELLED" : "CONFIRMED");
        Prop(sb, "TRANSP", "OPAQUE");
        sb.Append("END:VEVENT\r\nEND:VCALENDAR\r\n");
        return sb.ToString();
    }

    /// <summary>The attendee's answer: the organizer's UID/SEQUENCE with this
    /// attendee's PARTSTAT.</summary>
    public static string BuildReply(Parsed invite, string attendeeEmail, string attendeeName, string partStat)
    {
        var sb = Begin("REPLY");
        sb.Append("BEGIN:VEVENT\r\n");
        // The organizer's UID and SEQUENCE are copied so the reply can be matched to the invite; a
        // missing UID is written as an empty value.
        Prop(sb, "UID", invite.Uid ?? string.Empty);
        Prop(sb, "SEQUENCE", invite.Sequence.ToString(CultureInfo.InvariantCulture));
        Prop(sb, "DTSTAMP", Utc(DateTime.UtcNow));
        if (invite.StartUtc.HasValue)
        {
            Prop(sb, "DTSTART", Utc(invite.StartUtc.Value));
        }

        if (invite.EndUtc.HasValue)
        {
            Prop(sb, "DTEND", Utc(invite.EndUtc.Value));
        }

        if (!string.IsNullOrWhiteSpace(invite.Summary))
        {
            Prop(sb, "SUMMARY", Escape(invite.Summary));
        }

        // ORGANIZER is written only when the parsed invite had an address for it.
        if (invite.OrganizerEmail is { } organizer)
        {
            Prop(sb, "ORGANIZER;CN=" + Param(invite.OrganizerName ?? organizer), "mailto:" + organizer);
        }

        // partStat is inserted without quoting, so the caller supplies a bare token such as
        // ACCEPTED.
        Prop(sb, "ATTENDEE;PARTSTAT=" + partStat + ";CN=" + Param(attendeeName ?? attendeeEmail), "mailto:" + attendeeEmail);
        sb.Append("END:VEVENT\r\nEND:VCALENDAR\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Parse the first VEVENT of a VCALENDAR, or null when there is none. Handles
    /// unfolding and parameters; TZID-bearing local times convert via the system
    /// time-zone database, other local times are taken as the machine's local time.
    /// </summary>
    public static Parsed Parse(string ics)
    {
        if (string.IsNullOrWhiteSpace(ics) || !ics.Contains("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Unfold (CRLF + one space/tab continues the previous line).
        var lines = new List<string>();
        // CRLF is normalised to LF before splitting. A continuation line loses only its first
        // character, empty lines are dropped, and an indented line with nothing before it is kept
        // as a line of its own.
        foreach (var raw in ics.Replace("\r\n", "\n").Split('\n'))
        {
            if ((raw.StartsWith(' ') || raw.StartsWith('\t')) && lines.Count > 0)
            {
                lines[^1] += raw.Substring(1);
            }
            else if (raw.Length > 0)
            {
                lines.Add(raw);
            }
        }

        // PUBLISH is the default when no METHOD line appears; METHOD is read wherever it occurs,
        // inside or outside the event.
        var method = "PUBLISH";
        string uid = null, organizerEmail = null, organizerName = null, summary = null, location = null;
        var sequence = 0;
        DateTime? start = null, end = null;
        var attendees = new List<Attendee>();
        var inEvent = false;
        var sawEvent = false;

        foreach (var line in lines)
        {
            // Lines without a colon outside quotes carry no value and are skipped. A quoted colon,
            // as in CN="A: B":mailto:x, is not taken as the separator.
            var colon = IndexOfValueColon(line);
            if (colon < 0)
            {
                continue;
            }

            var head = line.Substring(0, colon);
            var value = line.Substring(colon + 1);
            var parts = head.Split(';');
            var name = parts[0].ToUpperInvariant();
            // Parameters without '=' are dropped, and surrounding double quotes are trimmed from
            // values.
            var prms = parts.Skip(1).Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].ToUpperInvariant(), p => p[1].Trim('"'), StringComparer.OrdinalIgnoreCase);

            if (name == "METHOD")
            {
                method = value.Trim().ToUpperInvariant();
            }
            else if (name == "BEGIN" && value.Trim().Equals("VEVENT", StringComparison.OrdinalIgnoreCase))
            {
                if (sawEvent)
                {
                    // A second BEGIN:VEVENT ends parsing, so lines after it, including a later
                    // METHOD, are ignored.
                    break; // use the first event only
                }

                inEvent = true;
                sawEvent = true;
            }
            else if (name == "END" && value.Trim().Equals("VEVENT", StringComparison.OrdinalIgnoreCase))
            {
                inEvent = false;
            }
            else if (inEvent)
            {
                switch (name)
                {
                    case "UID":
                        uid = value.Trim();
                        break;
                    case "SEQUENCE":
                        // When the value is not an integer, TryParse sets sequence to 0.
                        int.TryParse(value.Trim(), out sequence);
                        break;
                    case "SUMMARY":
                        summary = Unescape(value);
                        break;
                    case "LOCATION":
                        location = Unescape(value);
                        break;
                    case "DTSTART":
                        start = ParseDate(value, prms);
                        break;
                    case "DTEND":
                        end = ParseDate(value, prms);
                        break;
                    case "ORGANIZER":
                        // Mailto yields null for a value without '@', leaving the organizer email
                        // null.
                        organizerEmail = Mailto(value);
                        organizerName = prms.TryGetValue("CN", out var on) ? on : null;
                        break;
                    case "ATTENDEE":
                        // Attendees without an '@' are skipped. PARTSTAT is upper-cased and
                        // defaults to NEEDS-ACTION when absent.
                        var a = Mailto(value);
                        if (a != null)
                        {
                            attendees.Add(new Attendee(
                                a,
                                prms.TryGetValue("CN", out var cn) ? cn : null,
                                prms.TryGetValue("PARTSTAT", out var ps) ? ps.ToUpperInvariant() : "NEEDS-ACTION"));
                        }

                        break;
                }
            }
        }

        // A calendar with no VEVENT gives null; otherwise any field that never appeared stays
        // null, or 0 for the sequence.
        return sawEvent
            ? new Parsed(method, uid, sequence, organizerEmail, organizerName, attendees, summary, start, end, location)
            : null;
    }

    public sealed record Attendee(string Email, string Name, string PartStat);

    public sealed record Parsed(
        string Method,
        string Uid,
        int Sequence,
        string OrganizerEmail,
        string OrganizerName,
        IReadOnlyList<Attendee> Attendees,
        string Summary,
        DateTime? StartUtc,
        DateTime? EndUtc,
        string Location);

    private static StringBuilder Begin(string method)
    {
        var sb = new StringBuilder();
        sb.Append("BEGIN:VCALENDAR\r\n");
        sb.Append("PRODID:-//Telnotor Technologies Private Limited//AlveNix//EN\r\n");
        sb.Append("VERSION:2.0\r\n");
        sb.Append("CALSCALE:GREGORIAN\r\n");
        sb.Append($"METHOD:{method}\r\n");
        return sb;
    }

    /// <summary>Write name:value with RFC 5545 folding at 75 octets (never splitting a UTF-8 char).</summary>
    private static void Prop(StringBuilder sb, string name, string value)
    {
        // Lines of up to 75 UTF-8 bytes are written whole. A longer line is cut into a first piece
        // of 75 bytes and further pieces of 74 bytes, each prefixed with a space; a 200-byte line
        // becomes 75 + 74 + 51.
        var line = name + ":" + value;
        var bytes = Encoding.UTF8.GetBytes(line);
        if (bytes.Length <= 75)
        {
            sb.Append(line).Append("\r\n");
            return;
        }

        var offset = 0;
        var width = 75;
        while (offset < bytes.Length)
        {
            var take = Math.Min(width, bytes.Length - offset);
            // A byte of the form 10xxxxxx continues a multi-byte character, so the cut moves back
            // until it falls on the start of a character, which can make a piece shorter than the
            // width.
            while (offset + take < bytes.Length && (bytes[offset + take] & 0xC0) == 0x80)
            {
                take--;
            }

            if (offset > 0)
            {
                sb.Append(' ');
            }

            sb.Append(Encoding.UTF8.GetString(bytes, offset, take)).Append("\r\n");
            offset += take;
            width = 74;
        }
    }

    private static string Utc(DateTime t)
    {
        // Local times are converted to UTC, while Unspecified values are assumed to be UTC already
        // and only relabelled.
        var u = t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);
        return u.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Backslashes are doubled first so the escapes added afterwards are not doubled again, and
    /// CRLF is handled before LF so it becomes a single \n.
    /// </summary>
    private static string Escape(string text) =>
        text.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");

    private static string Unescape(string text) =>
        text.Replace("\\n", "\n").Replace("\\N", "\n").Replace("\\,", ",").Replace("\\;", ";").Replace("\\\\", "\\");

    /// <summary>Quote a parameter value when it would otherwise need escaping.</summary>
    private static string Param(string value) =>
        value.IndexOfAny(new[] { ':', ';', ',', '"' }) >= 0 ? "\"" + value.Replace("\"", "'") + "\"" : value;

    private static string Mailto(string value)
    {
        // The "mailto:" prefix is matched in any case and removed by its fixed length of seven
        // characters.
        var t = value.Trim();
        if (t.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            t = t.Substring(7);
        }

        return t.Contains('@') ? t.Trim() : null;
    }

    /// <summary>First colon outside a quoted parameter value.</summary>
    private static int IndexOfValueColon(string line)
    {
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '"')
            {
                // Each double quote toggles the quoted state, so colons inside a quoted parameter
                // value are passed over.
                quoted = !quoted;
            }
            else if (line[i] == ':' && !quoted)
            {
                return i;
            }
        }

        return -1;
    }

    private static DateTime? ParseDate(string value, Dictionary<string, string> prms)
    {
        // Three forms are accepted in order: UTC with a trailing Z, floating local time with an
        // optional TZID, and a date alone; any other form gives null.
        var v = value.Trim();
        if (v.EndsWith('Z') &&
            DateTime.TryParseExact(v, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc))
        {
            return utc;
        }

        if (DateTime.TryParseExact(v, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
        {
            if (prms.TryGetValue("TZID", out var tzid))
            {
                try
                {
                    // The TZID is looked up in the system time-zone database; an id it does not
                    // know throws and is caught below.
                    return TimeZoneInfo.ConvertTimeToUtc(local, TimeZoneInfo.FindSystemTimeZoneById(tzid));
                }
                catch
                {
                    // Unknown TZID — fall through and treat as local time.
                }
            }

            // With no TZID, or one that could not be resolved, the time is read in the machine's
            // local zone.
            return DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();
        }

        // A date with no time becomes midnight UTC of that day.
        return DateTime.TryParseExact(v, "yyyyMMdd", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;
    }
}
