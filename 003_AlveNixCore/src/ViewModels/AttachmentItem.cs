namespace AlveNix.Core.ViewModels;

/// <summary>A file attached to a message being composed, as shown in the composer's attachment strip.</summary>
public class AttachmentItem
{
    /// <summary>The file's path (the strip shows only its name).</summary>
    public string FileName { get; set; } = string.Empty;
    /// <summary>Size in bytes.</summary>
    public long FileSize { get; set; }

    public override string ToString() => FileName;

    // Callers attach and look up files by path (Attachments.Add(path), Contains(path)).
    public static implicit operator AttachmentItem(string path) => new() { FileName = path, FileSize = SizeOf(path) };
    public static implicit operator string(AttachmentItem item) => item?.FileName ?? string.Empty;
    public override bool Equals(object? obj) => obj is AttachmentItem other && string.Equals(FileName, other.FileName, StringComparison.Ordinal);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(FileName ?? string.Empty);
    private static long SizeOf(string path) { try { var f = new System.IO.FileInfo(path); return f.Exists ? f.Length : 0; } catch { return 0; } }
}
