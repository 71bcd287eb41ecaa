/*
 * Holds one account's id, address, badge letter and colour with an observable folder collection,
 * so a tree can show the account as a node with folder children.
 */
using System.Collections.ObjectModel;

namespace AlveNix.Core.Models;

/// <summary>Flattened view of an account for tree display.</summary>
public class AccountTreeItem
{
    public string AccountId { get; set; } = string.Empty;
    public string EmailAddress { get; set; } = string.Empty;
    public string AvatarLetter { get; set; } = string.Empty;
    public string ColorHex { get; set; } = string.Empty;
    public ObservableCollection<Folder> Folders { get; set; } = new();
}
