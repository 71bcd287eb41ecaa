namespace AlveNix.Core.ViewModels;

/// <summary>One suggested reply under a message: a short label ("Accept", "Ask for details") and the reply text.</summary>
public sealed class SmartReplyDraft
{
    public string Label { get; init; } = string.Empty;

    /// <summary>The reply text that goes above the quoted original when the draft is used.</summary>
    public string Detail { get; init; } = string.Empty;
}
