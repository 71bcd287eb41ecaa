using System.Collections.ObjectModel;
using System.ComponentModel;

namespace AlveNix.Core.Models;

/// <summary>
/// A mail folder of one account, as stored locally and shown in the folder tree. <see cref="Path"/>
/// is the full server path (the key within the account); <see cref="ParentPath"/> is empty for a
/// top-level folder. The tree nests folders through <see cref="Children"/>.
/// </summary>
public class Folder : INotifyPropertyChanged
{
    public string AccountId { get; set; } = string.Empty;
    /// <summary>The display name: the last segment of the path.</summary>
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string? ParentPath { get; set; }
    public ObservableCollection<Folder> Children { get; set; } = new();

    private int _unreadCount;
    /// <summary>Unread messages in this folder; updated in place after a sync.</summary>
    public int UnreadCount
    {
        get => _unreadCount;
        set
        {
            if (_unreadCount != value)
            {
                _unreadCount = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnreadCount)));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
