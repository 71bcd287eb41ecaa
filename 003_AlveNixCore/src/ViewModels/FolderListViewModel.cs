using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Services;

namespace AlveNix.Core.ViewModels;

/// <summary>
/// The folder column: one node per account with its folder tree from the local store, the
/// "All inboxes" node when there is more than one account, unread counts, and the selected folder.
/// Selecting a folder raises <see cref="FolderSelected"/>; the host loads its mail.
/// </summary>
public class FolderListViewModel : ViewModelBase
{
    private readonly AccountManagerService _accountManager;
    private readonly IDataStore _dataStore;
    private readonly IDispatcherService _dispatcher;
    private readonly ILoggerService _logger;
    private readonly IDialogService? _dialogService;

    /// <summary>One node per account (plus "All inboxes" for several accounts), each with its folders.</summary>
    public ObservableCollection<AccountTreeItem> AccountNodes { get; } = new();

    /// <summary>Raised with the folder the person picked in the tree.</summary>
    public event EventHandler<Folder>? FolderSelected;

    /// <summary>Raised with the folder whose Vault filing location the person wants to set.</summary>
    public event EventHandler<Folder>? FilingLocationRequested;

    /// <summary>Asks for the filing location of the folder given as parameter (the selected one without).</summary>
    public ICommand RequestFilingLocationCommand { get; }

    /// <summary>"New Folder…" on a mailbox: asks for a name and creates the folder at the top of the mailbox given as parameter.</summary>
    public ICommand NewFolderCommand { get; }

    // Set while the list itself moves the selection (HighlightFolder), so that no load is
    // started for a folder the list is already showing.
    private bool _highlighting;

    private Folder? _selectedFolder;
    /// <summary>
    /// The folder selected in the tree. Setting a folder raises <see cref="FolderSelected"/>;
    /// null clears the selection without raising it.
    /// </summary>
    public Folder? SelectedFolder
    {
        get => _selectedFolder;
        set
        {
            if (ReferenceEquals(_selectedFolder, value)) return;
            _selectedFolder = value;
            OnPropertyChanged();
            if (value != null && !_highlighting)
                FolderSelected?.Invoke(this, value);
        }
    }

    public FolderListViewModel(
        AccountManagerService accountManager,
        IDataStore dataStore,
        IDispatcherService dispatcher,
        ILoggerService logger,
        IDialogService? dialogService = null)
    {
        _accountManager = accountManager;
        _dataStore = dataStore;
        _dispatcher = dispatcher;
        _logger = logger;
        _dialogService = dialogService;
        NewFolderCommand = new AsyncRelayCommand<AccountTreeItem?>(NewFolderAsync);

        RequestFilingLocationCommand = new RelayCommand<Folder?>(folder =>
        {
            var target = folder ?? SelectedFolder;
            // The synthetic "All inboxes" folder lives on no server, so it has no location to set.
            if (target == null || string.IsNullOrEmpty(target.Path) || UnifiedInbox.Is(target.AccountId)) return;
            FilingLocationRequested?.Invoke(this, target);
        });
    }

    /// <summary>
    /// Rebuilds every account node from the local store, in the order of the account list; with
    /// more than one account an "All inboxes" node comes first.
    /// </summary>
    public async Task LoadAllAccountsAsync()
    {
        var accounts = _accountManager.Accounts.ToList();
        var nodes = new List<AccountTreeItem>();

        if (accounts.Count > 1)
        {
            var unified = new Folder
            {
                Name = UnifiedInbox.Title,
                Path = UnifiedInbox.FolderPath,
                AccountId = UnifiedInbox.AccountId,
            };
            var total = 0;
            foreach (var account in accounts)
            {
                try { total += await _dataStore.GetUnreadEmailCountAsync(UnifiedInbox.FolderPath, account.Id); }
                catch (Exception ex) { _logger.LogWarning($"[Folders] unread count failed ({ex.GetType().Name})"); }
            }
            unified.UnreadCount = total;
            nodes.Add(new AccountTreeItem
            {
                AccountId = UnifiedInbox.AccountId,
                EmailAddress = UnifiedInbox.Title,
                AvatarLetter = "*",
                Folders = new ObservableCollection<Folder> { unified },
            });
        }

        foreach (var account in accounts)
            nodes.Add(await BuildNodeAsync(account));

        await _dispatcher.InvokeAsync(() =>
        {
            AccountNodes.Clear();
            foreach (var node in nodes) AccountNodes.Add(node);
        });
    }

    /// <summary>
    /// Reloads one account's folders from the local store into its node. Without any node yet, or
    /// for an account that has none yet, every account is loaded, so a second account brings the
    /// "All inboxes" node.
    /// </summary>
    public async Task LoadFoldersForAccountAsync(string accountId)
    {
        if (string.IsNullOrEmpty(accountId)) return;
        if (AccountNodes.All(n => n.AccountId != accountId))
        {
            await LoadAllAccountsAsync();
            return;
        }

        var account = _accountManager.Accounts.FirstOrDefault(a => a.Id == accountId);
        if (account == null) return;

        var fresh = await BuildNodeAsync(account);
        await _dispatcher.InvokeAsync(() =>
        {
            var existing = AccountNodes.FirstOrDefault(n => n.AccountId == accountId);
            if (existing == null)
            {
                AccountNodes.Add(fresh);
                return;
            }
            // The node object is kept so a bound tree keeps its place; only its folders change.
            var selectedPath = SelectedFolder?.AccountId == accountId ? SelectedFolder.Path : null;
            existing.Folders.Clear();
            foreach (var folder in fresh.Folders) existing.Folders.Add(folder);
            // The reloaded tree holds new folder objects: point the selection at the new one
            // without loading it again.
            if (selectedPath != null && Find(existing.Folders, f => f.Path == selectedPath) is { } again)
                WithoutLoading(() => SelectedFolder = again);
        });
    }

    /// <summary>
    /// Fetches the account's folder list from the mail server, stores it and reloads the node.
    /// </summary>
    public async Task RefreshFoldersFromServerAsync(string accountId)
    {
        if (string.IsNullOrEmpty(accountId) || UnifiedInbox.Is(accountId)) return;
        var service = _accountManager.GetServiceForAccount(accountId);
        if (service == null) return;
        try
        {
            var folders = await service.GetFoldersAsync();
            await _dataStore.SaveFoldersAsync(folders, accountId);
        }
        catch (Exception ex)
        {
            // Offline or refused: the stored tree is still shown.
            _logger.LogWarning($"[Folders] server folder list not fetched ({ex.GetType().Name})");
        }
        await LoadFoldersForAccountAsync(accountId);
    }

    private async Task NewFolderAsync(AccountTreeItem? node)
    {
        if (node == null || UnifiedInbox.Is(node.AccountId) || _dialogService == null) return;
        var service = _accountManager.GetServiceForAccount(node.AccountId);
        if (service == null) return;
        var name = (await _dialogService.GetInputAsync("New folder", $"Name of the new folder in {node.EmailAddress}:"))?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        try
        {
            await service.CreateFolderAsync(name);
        }
        catch (Exception ex)
        {
            _logger.LogError("[Folders] creating a folder failed", ex);
            _dialogService.ShowError("New folder", Helper.UserFacingError.Explain(ex, "The folder wasn't created."));
            return;
        }
        await RefreshFoldersFromServerAsync(node.AccountId);
    }

    /// <summary>
    /// Re-reads the stored unread count of one folder and shows it on the folder (and on
    /// "All inboxes" when it is an inbox).
    /// </summary>
    public async Task UpdateUnreadCountAsync(string accountId, string folderPath)
    {
        if (string.IsNullOrEmpty(accountId) || string.IsNullOrEmpty(folderPath)) return;
        try
        {
            var count = await _dataStore.GetUnreadEmailCountAsync(folderPath, accountId);
            var node = AccountNodes.FirstOrDefault(n => n.AccountId == accountId);
            var folder = node == null ? null : Find(node.Folders, f => string.Equals(f.Path, folderPath, StringComparison.OrdinalIgnoreCase));
            if (folder != null) await _dispatcher.InvokeAsync(() => folder.UnreadCount = count);

            if (string.Equals(folderPath, UnifiedInbox.FolderPath, StringComparison.OrdinalIgnoreCase)
                && AccountNodes.FirstOrDefault(n => UnifiedInbox.Is(n.AccountId)) is { } unifiedNode
                && unifiedNode.Folders.FirstOrDefault() is { } unified)
            {
                var total = 0;
                foreach (var account in _accountManager.Accounts.ToList())
                    total += await _dataStore.GetUnreadEmailCountAsync(UnifiedInbox.FolderPath, account.Id);
                await _dispatcher.InvokeAsync(() => unified.UnreadCount = total);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[Folders] unread count not updated ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Moves the tree selection to the folder the list is showing, without raising
    /// <see cref="FolderSelected"/> (the list already shows it).
    /// </summary>
    public void HighlightFolder(string accountId, string folderPath)
    {
        if (string.IsNullOrEmpty(accountId) || string.IsNullOrEmpty(folderPath)) return;
        var node = AccountNodes.FirstOrDefault(n => n.AccountId == accountId);
        if (node == null) return;
        var folder = Find(node.Folders, f => string.Equals(f.Path, folderPath, StringComparison.OrdinalIgnoreCase))
                     ?? Find(node.Folders, f => string.Equals(f.Name, folderPath, StringComparison.OrdinalIgnoreCase));
        if (folder == null || ReferenceEquals(folder, SelectedFolder)) return;
        _dispatcher.Invoke(() => WithoutLoading(() => SelectedFolder = folder));
    }

    /// <summary>Empties the tree (the last account was removed).</summary>
    public void ClearFolders()
    {
        _dispatcher.Invoke(() =>
        {
            WithoutLoading(() => SelectedFolder = null);
            AccountNodes.Clear();
        });
    }

    private void WithoutLoading(Action action)
    {
        _highlighting = true;
        try { action(); }
        finally { _highlighting = false; }
    }

    private async Task<AccountTreeItem> BuildNodeAsync(EmailAccount account)
    {
        var node = new AccountTreeItem
        {
            AccountId = account.Id,
            EmailAddress = account.EmailAddress,
            AvatarLetter = account.AvatarLetter,
            ColorHex = account.ColorHex,
        };

        List<Folder> stored;
        Dictionary<string, int> unread;
        try
        {
            stored = await _dataStore.GetFoldersAsync(account.Id) ?? new List<Folder>();
            unread = await _dataStore.GetUnreadCountsByFolderAsync(account.Id) ?? new Dictionary<string, int>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[Folders] stored folders not read ({ex.GetType().Name})");
            return node;
        }

        foreach (var root in BuildTree(stored, account.Id, unread))
            node.Folders.Add(root);
        return node;
    }

    /// <summary>
    /// Arranges the stored folders as a tree by their parent path (a folder whose parent is not
    /// in the list stays at the top), Inbox first and the rest by name.
    /// </summary>
    private static List<Folder> BuildTree(IEnumerable<Folder> stored, string accountId, IReadOnlyDictionary<string, int> unread)
    {
        var all = Flatten(stored)
            .Where(f => !string.IsNullOrEmpty(f.Path))
            .GroupBy(f => f.Path, StringComparer.Ordinal)
            .Select(g => g.First())
            .ToList();

        var byPath = new Dictionary<string, Folder>(StringComparer.Ordinal);
        foreach (var folder in all)
        {
            folder.Children.Clear();
            folder.AccountId = accountId;
            folder.UnreadCount = unread.TryGetValue(folder.Path, out var n) ? n : 0;
            byPath[folder.Path] = folder;
        }

        var roots = new List<Folder>();
        foreach (var folder in all.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrEmpty(folder.ParentPath)
                && byPath.TryGetValue(folder.ParentPath, out var parent)
                && !ReferenceEquals(parent, folder))
                parent.Children.Add(folder);
            else
                roots.Add(folder);
        }

        return roots
            .OrderBy(f => string.Equals(f.Path, "INBOX", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static IEnumerable<Folder> Flatten(IEnumerable<Folder> folders)
    {
        foreach (var folder in folders)
        {
            yield return folder;
            if (folder.Children == null) continue;
            foreach (var child in Flatten(folder.Children.ToList()))
                yield return child;
        }
    }

    private static Folder? Find(IEnumerable<Folder> folders, Func<Folder, bool> match)
        => Flatten(folders).FirstOrDefault(match);
}
