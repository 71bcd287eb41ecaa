using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using MimeKit;
using RecipientCheck = AlveNix.Core.Helper.RecipientCheck;
using AlveNix.Core.ViewModels;

namespace AlveNix.Core.Contacts;

/// <summary>
/// The contact-lists window opened from compose. One window, two uses: put everyone on a list onto
/// the To, Cc or Bcc line of the message being written, or manage your own lists. Company lists are
/// shown and used but never edited here — compose cannot change what the team sees.
/// </summary>
public class ContactListsViewModel : ViewModelBase
{
    /// <summary>
    /// Holds the lists the filter reads from; saves and deletes go through it and the shown list
    /// is rebuilt after each.
    /// </summary>
    private readonly ContactListsService _service;

    public ContactListsViewModel(ContactListsService service)
    {
        _service = service;

        // A null parameter is ignored, so a click on an empty row raises no Picked.
        AddListToToCommand  = new RelayCommand<ContactList>(l => Pick(l, AddressLine.To));
        AddListToCcCommand  = new RelayCommand<ContactList>(l => Pick(l, AddressLine.Cc));
        AddListToBccCommand = new RelayCommand<ContactList>(l => Pick(l, AddressLine.Bcc));
        NewListCommand      = new RelayCommand(() => StartEdit(null));
        // Company lists are refused here as well as hidden in the view, so a bound command cannot
        // open one for editing.
        EditListCommand     = new RelayCommand<ContactList>(l => { if (l is { IsCompany: false }) StartEdit(l); });
        DeleteListCommand   = new AsyncRelayCommand<ContactList>(DeleteAsync);
        SaveEditCommand     = new AsyncRelayCommand(SaveAsync);
        CancelEditCommand   = new RelayCommand(() => { IsEditing = false; Status = null; });
        CloseCommand        = new RelayCommand(() => RequestClose?.Invoke());

        // Fills the list from whatever the service already holds, so the window shows something
        // before LoadAsync finishes.
        Apply();
    }

    /// <summary>
    /// Loaded when the window opens. The cached lists are shown first; this picks up any change the
    /// company made since.
    /// </summary>
    public async Task LoadAsync()
    {
        await _service.RefreshAsync();
        Apply();
    }

    /// <summary>A list was chosen for one address line — compose adds its members and the window closes.</summary>
    public event Action<ContactList, AddressLine>? Picked;

    /// <summary>Ask the window to close.</summary>
    public event Action? RequestClose;

    public ObservableCollection<ContactList> VisibleLists { get; } = new();

    public ICommand AddListToToCommand  { get; }
    public ICommand AddListToCcCommand  { get; }
    public ICommand AddListToBccCommand { get; }
    public ICommand NewListCommand      { get; }
    public ICommand EditListCommand     { get; }
    public ICommand DeleteListCommand   { get; }
    public ICommand SaveEditCommand     { get; }
    public ICommand CancelEditCommand   { get; }
    public ICommand CloseCommand        { get; }

    private string _filter = "";
    public string Filter
    {
        get => _filter;
        // Every keystroke rebuilds the shown lists.
        set { Set(ref _filter, value); Apply(); }
    }

    /// <summary>
    /// Shown where the lists would be when there are none to show. Tells "nothing matches your
    /// search" apart from "there are no lists yet" — the second is not a fault.
    /// </summary>
    private string? _error;
    public string? Error
    {
        get => _error;
        private set { Set(ref _error, value); OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_error);

    /// <summary>What the last save or delete had to say; null when all went well.</summary>
    private string? _status;
    public string? Status
    {
        get => _status;
        set { Set(ref _status, value); OnPropertyChanged(nameof(HasStatus)); }
    }
    public bool HasStatus => !string.IsNullOrEmpty(_status);

    private bool _isEditing;
    public bool IsEditing
    {
        get => _isEditing;
        set { Set(ref _isEditing, value); OnPropertyChanged(nameof(IsOpen)); }
    }

    /// <summary>The lists are shown whenever no list is being edited.</summary>
    public bool IsOpen => !_isEditing;

    private string _editingName = "";
    public string EditingName { get => _editingName; set => Set(ref _editingName, value); }

    /// <summary>One recipient per line, as "Name &lt;address&gt;" or the bare address.</summary>
    private string _editingAddresses = "";
    public string EditingAddresses { get => _editingAddresses; set => Set(ref _editingAddresses, value); }

    /// <summary>
    /// Keeps the list being edited so Save reuses its Id; null means the form is for a new one.
    /// </summary>
    private ContactList? _editing;

    private void Pick(ContactList? list, AddressLine line)
    {
        if (list == null || list.Members.Count == 0) return;
        Picked?.Invoke(list, line);
    }

    private void Apply()
    {
        // Only the trimmed text is searched; a list matches by its name, its description or any
        // member's name or address.
        var q = (_filter ?? "").Trim();
        VisibleLists.Clear();
        foreach (var l in _service.Lists.Where(l => q.Length == 0
                 || l.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                 || (l.Describe ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)
                 || l.Members.Any(m => m.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                                    || m.Email.Contains(q, StringComparison.CurrentCultureIgnoreCase))))
            VisibleLists.Add(l);

        Error = VisibleLists.Count > 0 ? null
            : q.Length > 0 ? "No list matches."
            : "No contact lists yet. Make your own with New list, or ask your admin to add company lists in the Portal.";
    }

    private void StartEdit(ContactList? list)
    {
        _editing = list;
        EditingName = list?.Name ?? "";
        EditingAddresses = list == null
            ? ""
            : string.Join(Environment.NewLine, list.Members.Select(m =>
                string.IsNullOrWhiteSpace(m.Name) ? m.Email : new MailboxAddress(m.Name, m.Email).ToString()));
        Status = null;
        IsEditing = true;
    }

    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(EditingName)) { Status = "Give the list a name."; return; }

        var members = new List<ContactListMember>();
        var bad = new List<string>();
        foreach (var raw in (EditingAddresses ?? "").Split('\n'))
        {
            var line = raw.Trim().TrimEnd(',', ';').Trim();
            if (line.Length == 0) continue;
            // "Name <address>" keeps the name; a bare address keeps none. Anything that is not one
            // address is reported rather than saved.
            if (RecipientCheck.IsAddress(line) && MailboxAddress.TryParse(line, out var mailbox))
            {
                // The same address twice is kept once.
                if (!members.Any(m => string.Equals(m.Email, mailbox.Address, StringComparison.OrdinalIgnoreCase)))
                    members.Add(new ContactListMember { Name = mailbox.Name ?? "", Email = mailbox.Address });
            }
            else bad.Add(line);
        }
        if (bad.Count > 0) { Status = "Not an email address: " + string.Join(", ", bad.Take(3)) + (bad.Count > 3 ? " …" : ""); return; }

        // Guid.Empty is the Id passed for a new list.
        var list = new ContactList
        {
            Id = _editing?.Id ?? Guid.Empty,
            Name = EditingName.Trim(),
            Describe = _editing?.Describe,
            Members = members,
        };

        var err = await _service.SaveMineAsync(list);
        // On a service error the form stays open with the user's text intact.
        if (err != null) { Status = err; return; }

        IsEditing = false;
        Status = null;
        Apply();
    }

    private async Task DeleteAsync(ContactList? list)
    {
        // Company lists never reach the service from here.
        if (list == null || list.IsCompany) return;
        Status = await _service.DeleteMineAsync(list.Id);
        Apply();
    }

    // ---------- tiny MVVM helper (same shape as the other view models) ----------

    private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
    }
}
