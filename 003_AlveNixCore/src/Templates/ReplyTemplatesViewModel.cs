using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.ViewModels;

namespace AlveNix.Core.Templates;

/// <summary>
/// The reply-template editor and picker. One window, two uses: pick a template to load it into
/// the compose box, or manage your own. Company templates are shown and used but never edited
/// here — compose cannot change what the team sees.
/// </summary>
public class ReplyTemplatesViewModel : ViewModelBase
{
    /// <summary>
    /// Holds the template list that Apply filters from; saves and deletes go through it and the
    /// list is rebuilt after each.
    /// </summary>
    private readonly ReplyTemplatesService _service;

    public ReplyTemplatesViewModel(ReplyTemplatesService service)
    {
        _service = service;

        // A null parameter is ignored, so a click on an empty row raises no Picked.
        PickCommand    = new RelayCommand<ReplyTemplate>(t => { if (t != null) Picked?.Invoke(t); });
        NewCommand     = new RelayCommand(() => StartEdit(null));
        // Company templates are refused here as well as hidden in the view, so a bound command
        // cannot open one for editing.
        EditCommand    = new RelayCommand<ReplyTemplate>(t => { if (t is { IsCompany: false }) StartEdit(t); });
        DeleteCommand  = new AsyncRelayCommand<ReplyTemplate>(DeleteAsync);
        SaveCommand    = new AsyncRelayCommand(SaveAsync);
        CancelEditCommand = new RelayCommand(() => { IsEditing = false; Error = null; });
        CloseCommand   = new RelayCommand(() => RequestClose?.Invoke());

        // Fills the list from whatever the service already holds, so the window shows something
        // before LoadAsync finishes.
        Apply();
    }

    /// <summary>
    /// Loaded when the window opens. The cached list is shown first; this picks up any change the
    /// admin made since.
    /// </summary>
    public async Task LoadAsync()
    {
        await _service.RefreshAsync();
        // Rebuilt after the refresh, since the service list may have changed under the current
        // search.
        Apply();
    }

    /// <summary>A template was chosen — the window loads it into compose and asks to close.</summary>
    public event Action<ReplyTemplate>? Picked;

    /// <summary>Ask the window to close.</summary>
    public event Action? RequestClose;

    public ObservableCollection<ReplyTemplate> Shown { get; } = new();

    public bool HasNone => Shown.Count == 0;

    /// <summary>
    /// What the list says when it is empty. Distinguishes "nothing matches your search" from "you
    /// have no templates at all" — the second is not an error and should not read like one.
    /// </summary>
    public string EmptyText => string.IsNullOrWhiteSpace(Search)
        ? "No templates yet. Add your own with New, or ask your admin to add company templates in the Portal."
        : "No template matches.";

    public ICommand PickCommand   { get; }
    public ICommand NewCommand    { get; }
    public ICommand EditCommand   { get; }
    public ICommand DeleteCommand { get; }
    public ICommand SaveCommand   { get; }
    public ICommand CancelEditCommand { get; }
    public ICommand CloseCommand  { get; }

    private string _search = "";
    public string Search
    {
        get => _search;
        // Every keystroke rebuilds the list; Apply also raises HasNone and EmptyText so the empty
        // message follows the search.
        set { Set(ref _search, value); Apply(); }
    }

    private void Apply()
    {
        // Only the trimmed text is searched, so a search of spaces alone shows every template.
        var q = (_search ?? "").Trim();
        Shown.Clear();
        foreach (var t in _service.Templates.Where(t => q.Length == 0
                 || t.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                 || t.Body.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
            Shown.Add(t);
        // Shown changes without touching these properties, so they are raised by hand or the
        // bindings stay stale.
        OnPropertyChanged(nameof(HasNone));
        OnPropertyChanged(nameof(EmptyText));
    }

    private bool _isEditing;
    public bool IsEditing
    {
        get => _isEditing;
        set { Set(ref _isEditing, value); OnPropertyChanged(nameof(IsNotEditing)); }
    }
    public bool IsNotEditing => !_isEditing;

    private string _name = "";
    public string Name { get => _name; set => Set(ref _name, value); }

    private string _subject = "";
    public string Subject { get => _subject; set => Set(ref _subject, value); }

    private string _body = "";
    public string Body { get => _body; set => Set(ref _body, value); }

    /// <summary>
    /// The fields a template can use, written in plain words. The braces are the template syntax
    /// itself, so this has to show them.
    /// </summary>
    public string FieldsHint =>
        "Fields: {FirstName}, {LastName}, {Name}, {MyName}, {MyFirstName}, {Company}. " +
        "{FirstName|there} uses \"there\" when the name is not known.";

    private string? _error;
    public string? Error
    {
        get => _error;
        set { Set(ref _error, value); OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_error);

    /// <summary>
    /// Keeps the template being edited so Save reuses its Id; null means the form is for a new one.
    /// </summary>
    private ReplyTemplate? _editing;   // null = new

    private void StartEdit(ReplyTemplate? t)
    {
        _editing = t;
        Name    = t?.Name    ?? "";
        Subject = t?.Subject ?? "";
        Body    = t?.Body    ?? "";
        Error   = null;
        IsEditing = true;
    }

    private async Task SaveAsync()
    {
        // Subject may be empty, but name and body may not; the first failing check wins and
        // nothing is sent.
        if (string.IsNullOrWhiteSpace(Name)) { Error = "Give the template a name."; return; }
        if (string.IsNullOrWhiteSpace(Body)) { Error = "Write the reply."; return; }

        // Guid.Empty is the Id passed for a new template.
        var t = new ReplyTemplate
        {
            Id      = _editing?.Id ?? Guid.Empty,
            Name    = Name.Trim(),
            Subject = string.IsNullOrWhiteSpace(Subject) ? null : Subject.Trim(),
            Body    = Body
        };

        var err = await _service.SavePersonalAsync(t);
        // On a service error the form stays open with the user's text intact.
        if (err != null) { Error = err; return; }

        IsEditing = false;
        Error = null;
        Apply();
    }

    private async Task DeleteAsync(ReplyTemplate? t)
    {
        // Company templates never reach the service from here.
        if (t == null || t.IsCompany) return;   // the server agrees; no point asking
        var err = await _service.DeletePersonalAsync(t.Id);
        // A null result clears any earlier error; the list is rebuilt either way.
        Error = err;
        Apply();
    }

    // ---------- tiny MVVM helpers (same shape as the other view models) ----------

    private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Unchanged values raise nothing, so Search assigned the same text still reruns Apply but
        // fires no PropertyChanged.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
    }
}
