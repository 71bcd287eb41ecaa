namespace AlveNix.Core.Support;

/// <summary>
/// A scrubbed crash: what it was and where, never what the user was working on. Kept on disk as
/// JSON by <see cref="CrashReporter"/> and sent as the same JSON on the next launch.
/// </summary>
public sealed class CrashSummary
{
    public DateTimeOffset OccurredAt { get; set; }
    public string Product { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string Platform { get; set; } = "";
    public string OsVersion { get; set; } = "";
    /// <summary>Full type name of the unwrapped exception.</summary>
    public string ExceptionType { get; set; } = "";
    /// <summary>Redacted and capped message.</summary>
    public string Message { get; set; } = "";
    /// <summary>Method names only, no paths, lines or offsets.</summary>
    public List<string> Frames { get; set; } = new();
    /// <summary>Group key: SHA-256 of the type and the frames.</summary>
    public string Hash { get; set; } = "";
}

/// <summary>The answer to a crash summary: whether it was kept (false for a duplicate of a known crash).</summary>
public sealed class CrashReceipt
{
    public bool Accepted { get; set; }
}
