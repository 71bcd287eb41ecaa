namespace AlveNix.Core.Models;

/// <summary>
/// Criteria of an advanced local search. Every criterion that is set must match; an empty text or
/// a false flag leaves that criterion out.
/// </summary>
public class SearchFilter
{
    /// <summary>Text inside the sender (name or address).</summary>
    public string? From { get; set; }
    /// <summary>Text inside the subject.</summary>
    public string? Subject { get; set; }
    /// <summary>Text anywhere in sender, recipients, subject or body.</summary>
    public string? GeneralText { get; set; }
    /// <summary>Only messages with attachments.</summary>
    public bool HasAttachment { get; set; }
    /// <summary>Only unread messages.</summary>
    public bool IsUnread { get; set; }
    /// <summary>Only high-priority messages.</summary>
    public bool IsHighPriority { get; set; }
    /// <summary>Text inside the recipients (To or Cc).</summary>
    public string? To { get; set; }
    /// <summary>Only messages received within this many days.</summary>
    public int? NewerThanDays { get; set; }
    /// <summary>Only messages in this folder (a folder path).</summary>
    public string? Folder { get; set; }
    /// <summary>Words none of which may appear anywhere in the message.</summary>
    public string? ExcludedText { get; set; }
}
