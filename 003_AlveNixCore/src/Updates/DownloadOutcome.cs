namespace AlveNix.Core.Updates;

/// <summary>How an installer download ended.</summary>
public enum DownloadOutcome
{
    /// <summary>The file is at its final path and matches the signed size and SHA-256.</summary>
    Verified,
    /// <summary>No file: the server refused, the network or the disk failed.</summary>
    Failed,
    /// <summary>Bytes arrived but did not match the signed manifest; they were discarded.</summary>
    Mismatched,
    /// <summary>Cancelled by the user; nothing is left behind.</summary>
    Canceled,
}
