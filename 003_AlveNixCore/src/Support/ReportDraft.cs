namespace AlveNix.Core.Support;

/// <summary>What the user enters in the Report tab (client-only fields included).</summary>
public sealed record ReportDraft(
    string Type,
    string Title,
    string Description,
    string? Frequency,
    byte[]? Screenshot,
    string? ScreenshotContentType,
    bool AttachLogs);

/// <summary>Renderer-neutral submit result; the UI maps it to a calm state.</summary>
public sealed record SubmitResult(SubmitStatus Status, string? Number, string Message, string? Warning = null);
