/*
 * Edits one account's mail rules in a dialog. On construction it replaces the local rules for the
 * account with the server's copy, when there is one, and loads them into Rules. Each list command
 * changes the store, reloads the list and then calls PushAsync. PushAsync uploads only when the
 * server can run this account and either already does or the consent box is ticked. The edit
 * fields mirror one rule: StartNew or StartEdit fills them, BuildRule validates them into a rule,
 * and SaveAsync stores and pushes it.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Services;
using AlveNix.Core.ViewModels;

namespace AlveNix.Core.Rules;

/// <summary>The per-mailbox rule editor.</summary>
public class MailRulesViewModel : ViewModelBase
{
    private readonly MailRuleStore _store;
    private readonly IDataStore _data;
    private readonly EmailAccount _account;
    /// <summary>
    /// Null while a new rule is being written; otherwise the rule StartEdit opened.
    /// </summary>
    private MailRule? _editing;
    private readonly ServerRulesService? _server;
    /// <summary>
    /// Held only in memory here; PushAsync reads it when the server does not yet run this account.
    /// </summary>
    private bool _serverConsent;

    /// <summary>Shown verbatim next to the checkbox. The consent has to be a plain statement of what
    /// happens — running rules on the server means holding the mailbox password there.</summary>
    public const string ServerConsentText =
        "Run my rules and blocked senders on the TelnoTor server, so they work when my apps are closed and on all my devices. " +
        "TelnoTor keeps this mailbox's password on its server, encrypted, while I have rules or blocked senders. I agree.";
    private bool _isEditing;

    public ObservableCollection<MailRule> Rules { get; } = new();
    public ObservableCollection<string> Folders { get; } = new();

    public ICommand NewCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ToggleCommand { get; }
    public ICommand UpCommand { get; }
    public ICommand DownCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelEditCommand { get; }
    public ICommand CloseCommand { get; }

    public MailRulesViewModel(MailRuleStore store, IDataStore data, EmailAccount account,
        ServerRulesService? server = null)
    {
        _store = store;
        _data = data;
        _account = account;
        _server = server;

        NewCommand = new RelayCommand(StartNew);
        // A null command parameter is ignored by every rule command.
        EditCommand = new RelayCommand<MailRule?>(r => { if (r != null) StartEdit(r); });
        DeleteCommand = new AsyncRelayCommand<MailRule?>(async r =>
        {
            if (r == null)
            {
                return;
            }
            // If the deleted rule was open in the editor, the editor closes so a later Save cannot
            // bring it back.
            _store.Remove(r.Id);
            Reload();
            if (_editing?.Id == r.Id)
            {
                IsEditing = false;
            }
            await PushAsync();
        });
        ToggleCommand = new AsyncRelayCommand<MailRule?>(async r =>
        {
            if (r == null)
            {
                return;
            }
            // Toggled on the instance from the list, then saved, so the flag the user sees is the
            // one stored.
            r.Enabled = !r.Enabled;
            _store.Save(r);
            Reload();
            await PushAsync();
        });
        UpCommand = new AsyncRelayCommand<MailRule?>(async r =>
        {
            if (r == null) { return; }
            // -1 moves the rule one place earlier in the store's order; +1 below moves it one
            // place later.
            _store.Move(r.Id, -1);
            Reload();
            await PushAsync();
        });
        DownCommand = new AsyncRelayCommand<MailRule?>(async r =>
        {
            if (r == null) { return; }
            _store.Move(r.Id, +1);
            Reload();
            await PushAsync();
        });
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        CancelEditCommand = new RelayCommand(() => { IsEditing = false; Error = null; });
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke());

        // Runs before Reload, so the first list shown is the server's copy when one exists.
        AdoptServerRules();
        Reload();
    }

    /// <summary>The server's rules are what runs, whether or not the app is open — so what is on
    /// the server is what is shown here.</summary>
    private void AdoptServerRules()
    {
        ServerRuleSetDto? copy = _server?.For(_account.EmailAddress);
        if (copy == null)
        {
            return;
        }

        foreach (MailRule r in copy.Rules)
        {
            // The server identity is the mailbox address; this dialog edits by account id.
            r.AccountId = _account.Id;
        }
        // Overwrites every local rule of this account. Without the AccountId rewrite above, the
        // rules would not be found by For(_account.Id).
        _store.ReplaceFor(_account.Id, copy.Rules);
    }

    public event Action? RequestClose;
    public string Title => $"Rules — {_account.EmailAddress}";
    public bool HasNoRules => Rules.Count == 0;

    /// <summary>An account the server can work must offer it, or nobody can ever give consent.</summary>
    public bool ShowServerConsent => _server != null && _server.CanRunOnServer(_account) && !_server.RunsOnServer(_account);

    public bool ServerConsent
    {
        get => _serverConsent;
        set
        {
            // True only on an unticked-to-ticked change; unticking sends nothing by itself.
            var ticked = value && !_serverConsent;
            Set(ref _serverConsent, value);

            // Ticking the box sends the rules and the password straight away when there are
            // rules to send.
            if (ticked && Rules.Count > 0)
            {
                // Not awaited; any problem shows up through Error.
                _ = PushAsync();
            }
        }
    }

    public string ConsentText => ServerConsentText;

    public string ServerStatus => _server?.StatusFor(_account) ?? "Rules run on this device, while the app is open.";

    /// <summary>Uploads what the user saved, so the server's copy and this one never differ silently.
    /// Nothing leaves the device until the checkbox says it may.</summary>
    private async Task PushAsync()
    {
        // Accounts the server cannot run never upload anything.
        if (_server == null || !_server.CanRunOnServer(_account))
        {
            return;
        }
        // Without consent, nothing is sent until the server already runs this account.
        if (!_server.RunsOnServer(_account) && !ServerConsent)
        {
            return;
        }

        var rules = _store.For(_account.Id);
        // Consent goes as true whenever rules remain. Deleting the last rule gives Count 0 and
        // consent false, so an empty set is sent and the server copy is removed.
        string? problem = await _server.SaveAsync(_account, rules, consent: rules.Count > 0);
        if (problem != null)
        {
            // A non-null result is a message for the user.
            Error = problem;
        }
        // A save can change whether the server runs this account, so both bound properties are
        // raised again.
        OnPropertyChanged(nameof(ShowServerConsent));
        OnPropertyChanged(nameof(ServerStatus));
    }

    /// <summary>
    /// Fills Folders with move targets: a folder's Path, or its Name when Path is null. Blank
    /// entries and the Inbox are dropped, duplicates are removed case-insensitively, and the rest
    /// is sorted.
    /// </summary>
    public async Task LoadFoldersAsync()
    {
        // Paths, not display names, are what a move understands.
        var paths = Flatten(await _data.GetFoldersAsync(_account.Id))
            .Select(f => f.Path ?? f.Name)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Where(p => !string.Equals(p, "INBOX", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();

        Folders.Clear();
        foreach (var p in paths)
        {
            Folders.Add(p);
        }
    }

    /// <summary>
    /// Depth-first walk that yields each folder before its children, at any depth.
    /// </summary>
    private static IEnumerable<Folder> Flatten(IEnumerable<Folder> folders)
    {
        foreach (var f in folders)
        {
            yield return f;
            if (f.Children != null && f.Children.Count > 0)
            {
                foreach (var c in Flatten(f.Children))
                {
                    yield return c;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds Rules from the store and raises HasNoRules, which is derived from the collection
    /// count.
    /// </summary>
    private void Reload()
    {
        Rules.Clear();
        foreach (var r in _store.For(_account.Id))
        {
            Rules.Add(r);
        }
        OnPropertyChanged(nameof(HasNoRules));
    }

    // --- editing -----------------------------------------------------------------------------

    public bool IsEditing
    {
        get => _isEditing;
        // IsNotEditing is computed from the same field, so it is raised as well.
        set { Set(ref _isEditing, value); OnPropertyChanged(nameof(IsNotEditing)); }
    }
    public bool IsNotEditing => !_isEditing;

    public string Name { get => _name; set => Set(ref _name, value); }
    public string FromContains { get => _from; set => Set(ref _from, value); }
    public string ToContains { get => _to; set => Set(ref _to, value); }
    public string SubjectContains { get => _subject; set => Set(ref _subject, value); }
    public bool OnlyWithAttachments { get => _attachments; set => Set(ref _attachments, value); }
    public bool MoveEnabled { get => _move; set => Set(ref _move, value); }
    public string? MoveToFolder { get => _moveTo; set => Set(ref _moveTo, value); }
    public bool MarkAsRead { get => _markRead; set => Set(ref _markRead, value); }
    public bool StopAfterThis { get => _stop; set => Set(ref _stop, value); }

    public string? Error
    {
        get => _error;
        set { Set(ref _error, value); OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(Error);

    private string _name = "", _from = "", _to = "", _subject = "";
    /// <summary>
    /// StopAfterThis defaults to true, as StartNew also sets.
    /// </summary>
    private bool _attachments, _move, _markRead, _stop = true;
    private string? _moveTo, _error;

    private void StartNew()
    {
        _editing = null;
        Name = FromContains = ToContains = SubjectContains = "";
        OnlyWithAttachments = false;
        // A new rule starts with move on and no folder, so BuildRule asks for a folder unless move
        // is switched off.
        MoveEnabled = true; MoveToFolder = null;
        MarkAsRead = false; StopAfterThis = true;
        Error = null;
        IsEditing = true;
    }

    private void StartEdit(MailRule r)
    {
        _editing = r;
        Name = r.Name;
        FromContains = r.FromContains ?? "";
        ToContains = r.ToOrCcContains ?? "";
        SubjectContains = r.SubjectContains ?? "";
        OnlyWithAttachments = r.OnlyWithAttachments;
        // Move is shown as on only when the rule has a non-blank folder.
        MoveEnabled = !string.IsNullOrWhiteSpace(r.MoveToFolder);
        MoveToFolder = r.MoveToFolder;
        MarkAsRead = r.MarkAsRead;
        StopAfterThis = r.StopAfterThis;
        Error = null;
        IsEditing = true;
    }

    /// <summary>Validated copy of what the dialog shows — testable without the window.</summary>
    public MailRule? BuildRule(out string? error)
    {
        // Edits a clone, or a new rule for this account, so a failed validation leaves the listed
        // rule unchanged.
        var rule = _editing?.Clone() ?? new MailRule { AccountId = _account.Id };
        rule.FromContains = Blank(FromContains);
        rule.ToOrCcContains = Blank(ToContains);
        rule.SubjectContains = Blank(SubjectContains);
        rule.OnlyWithAttachments = OnlyWithAttachments;
        // With move off, any folder picked earlier is dropped.
        rule.MoveToFolder = MoveEnabled ? Blank(MoveToFolder) : null;
        rule.MarkAsRead = MarkAsRead;
        rule.StopAfterThis = StopAfterThis;
        // Set after the conditions and actions, because Summary is built from them and the
        // fallback name must match.
        rule.Name = Blank(Name) ?? rule.Summary;

        // The first failing check decides the message. Example: From "x", move on, folder "  ":
        // Blank gives null, so the folder message is shown.
        if (!rule.HasCondition)
        {
            error = "Say which mail the rule is for — fill in at least one of From, To/Cc, Subject or Has an attachment.";
        }
        else if (MoveEnabled && rule.MoveToFolder == null)
        {
            error = "Choose the folder to move the mail to.";
        }
        else if (!rule.HasAction)
        {
            error = "Choose what to do — move the mail, mark it as read, or both.";
        }
        else
        {
            error = null;
        }

        // A rule is returned only when error is null.
        return error == null ? rule : null;
    }

    private async Task SaveAsync()
    {
        var rule = BuildRule(out var error);
        if (rule == null)
        {
            Error = error;
            return;
        }
        // The editor closes only after a valid rule is stored; an invalid one keeps it open with
        // Error set.
        _store.Save(rule);
        IsEditing = false;
        Error = null;
        Reload();
        await PushAsync();
    }

    /// <summary>
    /// Turns "  Work " into "Work" and whitespace-only or null into null.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Raises PropertyChanged under the caller's name only when the value actually changes.
    /// </summary>
    private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        field = value;
        OnPropertyChanged(name);
    }
}
