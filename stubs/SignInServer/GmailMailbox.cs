// Stand-in for the Gmail API's mailbox store: per address, the messages it was given (the RFC 822
// bytes as received), their labels, the user's own labels and the vacation responder settings.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using MimeKit;

namespace SignInServer;

public sealed class GmailMailbox
{
    public string Email { get; set; } = "";
    public List<GmailLabel> Labels { get; set; } = new();
    public int NextLabelNumber { get; set; } = 1;
    public List<GmailMessage> Messages { get; set; } = new();
    public JsonObject? Vacation { get; set; }

    /// <summary>Gmail's system labels, as users.labels.list names them.</summary>
    public static readonly string[] SystemLabels =
    {
        "CHAT", "SENT", "INBOX", "IMPORTANT", "TRASH", "DRAFT", "SPAM", "STARRED", "UNREAD",
        "CATEGORY_FORUMS", "CATEGORY_UPDATES", "CATEGORY_PERSONAL", "CATEGORY_PROMOTIONS", "CATEGORY_SOCIAL",
    };

    public bool LabelExists(string id) =>
        SystemLabels.Contains(id) || Labels.Any(l => l.Id == id);

    public GmailMessage? Find(string id) => Messages.FirstOrDefault(m => m.Id == id);
}

public sealed class GmailLabel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? MessageListVisibility { get; set; }
    public string? LabelListVisibility { get; set; }
}

public sealed class GmailMessage
{
    public string Id { get; set; } = "";
    public string ThreadId { get; set; } = "";
    public List<string> LabelIds { get; set; } = new();
    /// <summary>Milliseconds since the Unix epoch.</summary>
    public long InternalDate { get; set; }
    public ulong HistoryId { get; set; }
    /// <summary>The message as received, base64.</summary>
    public string Raw { get; set; } = "";

    [JsonIgnore] private MimeMessage? _parsed;

    public byte[] Bytes() => Convert.FromBase64String(Raw);

    public MimeMessage Parsed()
    {
        if (_parsed != null) return _parsed;
        using var stream = new MemoryStream(Bytes());
        return _parsed = MimeMessage.Load(stream);
    }

    public int SizeEstimate => Raw.Length * 3 / 4;

    /// <summary>Gmail's snippet: the start of the text, whitespace collapsed, HTML-escaped.</summary>
    public string Snippet()
    {
        var m = Parsed();
        var text = m.TextBody;
        if (string.IsNullOrWhiteSpace(text) && m.HtmlBody is { } html)
            text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>", " ",
                RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]+>", " "));
        text = Regex.Replace(text ?? "", "\\s+", " ").Trim();
        if (text.Length > 200) text = text[..200];
        return WebUtility.HtmlEncode(text);
    }

    /// <summary>Plain text of the whole message for searches.</summary>
    public string SearchText()
    {
        var m = Parsed();
        return string.Join('\n', m.Subject ?? "", m.From.ToString(), m.To.ToString(), m.Cc.ToString(),
            m.TextBody ?? m.HtmlBody ?? "");
    }

    /// <summary>A header's value as sent, folding removed.</summary>
    public static string HeaderValue(Header h) =>
        Regex.Replace(Encoding.UTF8.GetString(h.RawValue), "\r?\n[ \t]+", " ").Trim();
}
