using System.ComponentModel;

namespace AlveNix.Core.Models;

/// <summary>
/// One row of a message list: the header fields of an <see cref="EmailMessage"/> without its body
/// or attachments, so a page of mail loads cheaply. <see cref="Id"/> is the message's own id, so a
/// row finds its full message in the store. The fields a list action changes in place raise change
/// notices for the bound row.
/// </summary>
public class EmailSummary : INotifyPropertyChanged
{
    public string Id { get; set; } = string.Empty;
    public uint Uid { get; set; }
    public string AccountId { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Preview { get; set; } = string.Empty;
    public DateTime ReceivedDate { get; set; }
    public bool HasAttachments { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsLikelyMeeting { get; set; }
    public bool HasDeadline { get; set; }
    /// <summary>The kind of deadline found in the message ("Security", "Billing", "Compliance", ...).</summary>
    public string? DeadlineKind { get; set; }
    public DateTime? DeadlineDueUtc { get; set; }

    private bool _isRead;
    public bool IsRead
    {
        get => _isRead;
        set { if (_isRead != value) { _isRead = value; OnPropertyChanged(nameof(IsRead)); } }
    }

    private bool _isHighPriority;
    public bool IsHighPriority
    {
        get => _isHighPriority;
        set { if (_isHighPriority != value) { _isHighPriority = value; OnPropertyChanged(nameof(IsHighPriority)); } }
    }

    private string _category = string.Empty;
    public string Category
    {
        get => _category;
        set { if (_category != value) { _category = value; OnPropertyChanged(nameof(Category)); } }
    }

    private bool _isChecked;
    /// <summary>The row's box in the list is ticked, for the bulk actions.</summary>
    public bool IsChecked
    {
        get => _isChecked;
        set { if (_isChecked != value) { _isChecked = value; OnPropertyChanged(nameof(IsChecked)); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
