namespace AlveNix.Core.ViewModels;

/// <summary>One AI-suggested version of the message being composed ("Suggest drafts").</summary>
public sealed class GeneratedDraft
{
    /// <summary>A short name for the version ("Short", "Formal").</summary>
    public string Label { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
}
