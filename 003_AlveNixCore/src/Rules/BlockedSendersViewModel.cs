using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Models;
using AlveNix.Core.ViewModels;

namespace AlveNix.Core.Rules;

/// <summary>
/// Settings → Blocked senders for one mailbox: the user's own blocks, which can be added and
/// removed here, and the company's, which are shown read-only.
/// </summary>
public class BlockedSendersViewModel : ViewModelBase
{
    private readonly BlockedSendersService _blocks;
    private readonly EmailAccount _account;
    private readonly ServerRulesService? _server;
    private readonly BlockGuard _guard;

    private string _newEntry = string.Empty;
    private string? _error;
    private bool _isBusy;

    /// <param name="server">Where the account's rules run; null is a client without the service.</param>
    public BlockedSendersViewModel(BlockedSendersService blocks, EmailAccount account, ServerRulesService? server = null)
    {
        _blocks = blocks;
        _account = account;
        _server = server;
        // Only this mailbox is known here, so its own domain is the company's.
        _guard = BlockGuard.For(new[] { account.EmailAddress }, null);

        AddCommand = new AsyncRelayCommand(AddAsync, () => CanAdd);
        RemoveCommand = new AsyncRelayCommand<BlockedSenderEntry?>(RemoveAsync);
        CloseCommand = new RelayCommand(() => RequestClose?.Invoke());

        Reload();
        // The window opens with the list this device has; TelnoTor's fills it in when it answers.
        _ = LoadAsync();
    }

    /// <summary>Raised when the window should close.</summary>
    public event Action? RequestClose;

    public ICommand AddCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand CloseCommand { get; }

    public string Title => $"Blocked senders — {_account.EmailAddress}";
    public string Mailbox => _account.EmailAddress;

    /// <summary>The user's own blocks for this mailbox, addresses and "@domain" entries.</summary>
    public ObservableCollection<BlockedSenderEntry> Entries { get; } = new();

    /// <summary>The company's blocks; only an admin can change them.</summary>
    public ObservableCollection<CompanyBlockEntry> CompanyEntries { get; } = new();

    public bool HasNoEntries => Entries.Count == 0;
    public bool HasCompanyEntries => CompanyEntries.Count > 0;

    /// <summary>What the user typed: an address, "@domain", or a pasted "Name &lt;address&gt;".</summary>
    public string NewEntry
    {
        get => _newEntry;
        set
        {
            if (!Set(ref _newEntry, value ?? string.Empty))
                return;
            Error = null;
            RefreshCanAdd();
        }
    }

    public bool CanAdd => !IsBusy && !string.IsNullOrWhiteSpace(NewEntry);

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
                RefreshCanAdd();
        }
    }

    public string? Error
    {
        get => _error;
        private set
        {
            Set(ref _error, value);
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>"Blocking runs on …", for the line under the list.</summary>
    public string WhereItRuns
    {
        get
        {
            if (!_blocks.IsSharedAcrossDevices)
                return "Blocking runs on this device only, while the app is open.";
            if (_server?.RunsOnServer(_account) == true)
                return "Blocking runs on the TelnoTor server — also when your apps are closed.";
            return "Blocking runs on each of your devices while the app is open.";
        }
    }

    /// <summary>Shown while an edit is saved here but TelnoTor hasn't got it yet.</summary>
    public string PendingNote => _blocks.IsPending(_account.EmailAddress)
        ? "Some changes are saved on this device only. They reach TelnoTor when it can be reached."
        : string.Empty;

    public bool HasPendingNote => PendingNote.Length > 0;

    /// <summary>Fetches the lists from TelnoTor, then shows them. A failure keeps what is shown.</summary>
    public async Task LoadAsync()
    {
        try
        {
            await _blocks.RefreshAsync();
        }
        catch
        {
            // The list on this device is still shown.
        }
        Reload();
    }

    private async Task AddAsync()
    {
        if (!CanAdd)
            return;

        var value = BlockList.Normalize(NewEntry);
        if (value is null)
        {
            Error = "Type a full email address, or a domain such as @example.com.";
            return;
        }

        var refusal = BlockList.IsDomainEntry(value) ? _guard.CheckDomain(value[1..]) : _guard.CheckAddress(value);
        if (refusal is not null)
        {
            Error = refusal;
            return;
        }

        if (_blocks.CompanyEntries.Any(c => BlockList.Normalize(c.Value) == value))
        {
            Error = "Your company has already blocked this.";
            return;
        }

        IsBusy = true;
        Error = null;
        try
        {
            var error = await _blocks.AddAsync(_account, value);
            if (error is not null)
            {
                Error = error;
                return;
            }
            NewEntry = string.Empty;
        }
        finally
        {
            IsBusy = false;
            Reload();
        }
    }

    private async Task RemoveAsync(BlockedSenderEntry? entry)
    {
        if (entry is null || IsBusy)
            return;

        IsBusy = true;
        Error = null;
        try
        {
            var error = await _blocks.RemoveAsync(_account, entry.Value);
            if (error is not null)
                Error = error;
        }
        finally
        {
            IsBusy = false;
            Reload();
        }
    }

    private void Reload()
    {
        Entries.Clear();
        foreach (var e in _blocks.PersonalFor(_account.EmailAddress).OrderBy(e => e.Value, StringComparer.Ordinal))
            Entries.Add(e);

        CompanyEntries.Clear();
        foreach (var c in _blocks.CompanyEntries.OrderBy(c => c.Value, StringComparer.Ordinal))
            CompanyEntries.Add(c);

        OnPropertyChanged(nameof(HasNoEntries));
        OnPropertyChanged(nameof(HasCompanyEntries));
        OnPropertyChanged(nameof(WhereItRuns));
        OnPropertyChanged(nameof(PendingNote));
        OnPropertyChanged(nameof(HasPendingNote));
    }

    private void RefreshCanAdd()
    {
        OnPropertyChanged(nameof(CanAdd));
        (AddCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
    }

    private bool Set<T>(ref T storage, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value))
            return false;

        storage = value;
        OnPropertyChanged(name);
        return true;
    }
}
