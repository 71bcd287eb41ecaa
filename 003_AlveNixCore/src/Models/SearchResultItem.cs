namespace AlveNix.Core.Models;

/// <summary>
/// One row of the search suggestions: a group header, a contact or a message. Opening a "Contact"
/// row lists mail from <see cref="ContactAddress"/> (or <see cref="Title"/>); opening an "Email" row
/// shows the <see cref="EmailMessage"/> in <see cref="DataObject"/>.
/// </summary>
public class SearchResultItem
{
    /// <summary>The text shown for the row; for a contact, its name.</summary>
    public string Title { get; set; } = string.Empty;
    /// <summary>"Contact" or "Email"; for a header, the group it heads.</summary>
    public string Type { get; set; } = string.Empty;
    /// <summary>A group heading, not something to open.</summary>
    public bool IsHeader { get; set; }
    /// <summary>A contact row's address; null for other rows.</summary>
    public string? ContactAddress { get; set; }
    /// <summary>What the row stands for, e.g. the EmailMessage of an "Email" row.</summary>
    public object? DataObject { get; set; }

    public override string ToString() => Title;
}
