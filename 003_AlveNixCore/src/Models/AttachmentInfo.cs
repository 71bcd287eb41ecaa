namespace AlveNix.Core.Models;

/// <summary>An attachment of a message, with its content once loaded.</summary>
public class AttachmentInfo
{
    public long FileSize { get; set; }

    /// <summary>
    /// Null until the content has been loaded.
    /// </summary>
    public byte[]? Content { get; set; }

    public bool IsInline { get; set; }

    public string FileName { get; set; } = string.Empty;

    public string ContentType { get; set; } = string.Empty;

    public string ContentId { get; set; } = string.Empty;

    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// -1 means no index has been assigned.
    /// </summary>
    public int Index { get; set; } = -1;
}
