namespace AlveNix.Core.Models;

/// <summary>
/// One folder offered in a "Move to" list: its display name and the server path the selected
/// messages are moved to.
/// </summary>
public class MoveTargetFolder
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}
