namespace AlveNix.Core.Records;

/// <summary>
/// One place the conversation of the shown message already lives in the Vault: an earlier message
/// of the same conversation, and where it was filed. "Theirs" marks a copy a colleague filed from
/// their own mailbox, which the Portal reported rather than this computer.
/// </summary>
public sealed class FilingSuggestionViewModel
{
    public string Subject { get; init; } = string.Empty;
    public DateTime ReceivedAt { get; init; }
    public string Destination { get; init; } = string.Empty;
    public bool IsTheirsCopy { get; init; }
}
