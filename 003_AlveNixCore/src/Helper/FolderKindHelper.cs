namespace AlveNix.Core.Helper;

/// <summary>
/// Recognises well-known folder kinds from an IMAP folder path. Only the last
/// path segment (after the final '/' or '.') is compared, so a path such as
/// "INBOX.Junk" resolves too.
/// </summary>
public static class FolderKindHelper
{
    /// <summary>True when the last path segment is one of the well-known junk/spam folder names.</summary>
    public static bool IsJunkOrSpamPath(string folderPath)
    {
        if (string.IsNullOrEmpty(folderPath)) return false;

        var leaf = folderPath;
        var i = Math.Max(leaf.LastIndexOf('/'), leaf.LastIndexOf('.'));
        // A trailing separator keeps the whole path as the leaf, so "INBOX/" never matches;
        // "a.Junk" and "a/Junk" both yield "Junk".
        if (i >= 0 && i < leaf.Length - 1) leaf = leaf.Substring(i + 1);

        return leaf.Equals("Junk", StringComparison.OrdinalIgnoreCase) ||
               leaf.Equals("Junk E-mail", StringComparison.OrdinalIgnoreCase) ||
               leaf.Equals("Junk Email", StringComparison.OrdinalIgnoreCase) ||
               leaf.Equals("Spam", StringComparison.OrdinalIgnoreCase) ||
               leaf.Equals("Bulk Mail", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the last path segment is "Drafts" or "Draft", compared without regard to case.
    /// </summary>
    public static bool IsDraftsPath(string folderPath)
    {
        if (string.IsNullOrEmpty(folderPath)) return false;
        var leaf = folderPath;
        var i = Math.Max(leaf.LastIndexOf('/'), leaf.LastIndexOf('.'));
        if (i >= 0 && i < leaf.Length - 1) leaf = leaf.Substring(i + 1);
        return leaf.Equals("Drafts", StringComparison.OrdinalIgnoreCase) ||
               leaf.Equals("Draft", StringComparison.OrdinalIgnoreCase);
    }
}
