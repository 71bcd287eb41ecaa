using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Rules;
using AlveNix.Core.Services;
using FolderKindHelper = AlveNix.Core.Helper.FolderKindHelper;
using UserFacingError = AlveNix.Core.Helper.UserFacingError;

namespace AlveNix.Core.ViewModels;

/// <summary>
/// The message list: one page of a folder (or of "All inboxes", or of search results), sorted
/// and filtered to All / Unread, with the row actions. Selecting a row loads the message and shows
/// it in the reading pane.
/// </summary>
public class EmailListViewModel : ViewModelBase
{
    /// <summary>Rows per page.</summary>
    public const int PageSize = 50;

    /// <summary>The sort orders the list knows; the store gets the same names.</summary>
    public static readonly IReadOnlyList<string> SortOrders =
        new[] { "DateDesc", "DateAsc", "SenderAsc", "SenderDesc", "SubjectAsc", "SubjectDesc" };

    private readonly IDataStore _dataStore;
    private readonly AccountManagerService _accountManager;
    private readonly IDispatcherService _dispatcher;
    private readonly IDialogService _dialogService;
    private readonly ILoggerService _logger;
    private readonly BackgroundJobManager _jobManager;
    private readonly ReadingPaneViewModel _readingPane;
    private readonly BlockedSendersService? _blockedSenders;
    private readonly MlEngineApiService? _mlEngineApi;
    private readonly BlockSenderActions? _blockSender;

    // The folder shown before a search, to go back to when the search is cleared.
    private (string Folder, string AccountId)? _beforeSearch;
    // The full search result, so paging and the Unread filter work on it too.
    private List<EmailSummary> _searchResults = new();
    // Bumped on every load, so a slow load that finishes after a newer one is dropped.
    private int _loadVersion;

    public EmailListViewModel(
        IDataStore dataStore,
        AccountManagerService accountManager,
        IDispatcherService dispatcher,
        IDialogService dialogService,
        ILoggerService logger,
        BackgroundJobManager jobManager,
        ReadingPaneViewModel readingPane,
        BlockedSendersService? blockedSenders = null,
        MlEngineApiService? mlEngineApi = null,
        BlockSenderActions? blockSender = null)
    {
        _dataStore = dataStore;
        _accountManager = accountManager;
        _dispatcher = dispatcher;
        _dialogService = dialogService;
        _logger = logger;
        _jobManager = jobManager;
        _readingPane = readingPane;
        _blockedSenders = blockedSenders;
        _mlEngineApi = mlEngineApi;
        _blockSender = blockSender;

        // A message archived or deleted from the pane leaves the list too.
        _readingPane.EmailRemoved += email => RemoveRows(new[] { email.Id });

        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsLoading && !string.IsNullOrEmpty(CurrentAccountId));
        LoadNextPageCommand = new AsyncRelayCommand(() => GoToPageAsync(CurrentPage + 1), () => !IsLoading && HasNextPage);
        LoadPreviousPageCommand = new AsyncRelayCommand(() => GoToPageAsync(CurrentPage - 1), () => !IsLoading && CurrentPage > 1);
        SortCommand = new AsyncRelayCommand<string?>(SortAsync);
        ClearSearchCommand = new AsyncRelayCommand(ClearSearchAsync, () => IsSearchActive);
        MailboxSelectedCommand = new AsyncRelayCommand<string?>(async accountId =>
        {
            if (!string.IsNullOrEmpty(accountId)) await LoadEmailsForFolder(UnifiedInbox.FolderPath, accountId);
        });

        MarkAsReadCommand = new AsyncRelayCommand<object?>(p => SetReadAsync(p, true));
        MarkAsUnreadCommand = new AsyncRelayCommand<object?>(p => SetReadAsync(p, false));
        ArchiveEmailCommand = new AsyncRelayCommand<object?>(p => MoveToAsync(p, s => s.GetArchiveFolderAsync(), "Couldn't archive"));
        MarkAsSpamCommand = new AsyncRelayCommand<object?>(p => MoveToAsync(p, s => s.GetJunkFolderAsync(), "Couldn't move to Junk"));
        NotJunkCommand = new AsyncRelayCommand<object?>(NotJunkAsync);
        MoveEmailCommand = new AsyncRelayCommand<string?>(destination =>
            string.IsNullOrEmpty(destination)
                ? Task.CompletedTask
                : MoveToAsync(CheckedOrNull(), _ => Task.FromResult(destination), "Couldn't move"));
        DeleteEmailCommand = new AsyncRelayCommand<object?>(DeleteAsync);
        ReplyAllCommand = new RelayCommand(() => { if (SelectedEmail is { } e) ReplyAllRequested?.Invoke(e); }, () => SelectedEmail != null);
        ForwardCommand = new RelayCommand(() => { if (SelectedEmail is { } e) ForwardRequested?.Invoke(e); }, () => SelectedEmail != null);
        FileCommand = new RelayCommand(() => { if (SelectedEmail is { } e) RequestFile?.Invoke(e); }, () => SelectedEmail != null);
        EditDraftCommand = new AsyncRelayCommand<object?>(EditDraftAsync, row => DraftRow(row) != null);
        CategorizeCommand = new RelayCommand(Categorize, () => !string.IsNullOrEmpty(CurrentAccountId));
        RecheckImportanceCommand = new AsyncRelayCommand(RecheckImportanceAsync, () => _mlEngineApi != null && Emails.Count > 0);

        ReplyCommand = new AsyncRelayCommand<object?>(ReplyAsync);
        BlockSenderCommand = new AsyncRelayCommand<object?>(p =>
            Targets(p).FirstOrDefault() is { } row && _blockSender != null
                ? _blockSender.BlockSenderAsync(row.AccountId, row.From)
                : Task.CompletedTask);

        // The bulk bar acts on the rows whose boxes are ticked.
        SelectCommand = new RelayCommand<string?>(Select);
        CheckedChangedCommand = new RelayCommand(RaiseSelection);
        ArchiveSelectedCommand = new AsyncRelayCommand(() => MoveToAsync(Checked(), s => s.GetArchiveFolderAsync(), "Couldn't archive"));
        DeleteSelectedCommand = new AsyncRelayCommand(() => DeleteAsync(Checked()));
        MarkSelectedReadCommand = new AsyncRelayCommand(() => SetReadAsync(Checked(), true));
        MarkSelectedUnreadCommand = new AsyncRelayCommand(() => SetReadAsync(Checked(), false));
        OpenMoveTargetsCommand = new AsyncRelayCommand(LoadMoveTargetsAsync);
        CreateFolderCommand = new AsyncRelayCommand(CreateFolderAndMoveAsync);
        Emails.CollectionChanged += (_, _) => RaiseSelection();
    }

    // ------------------------------------------------------------------ events for the host

    /// <summary>Refresh was asked for these accounts; the folder list refreshes their folders.</summary>
    public event Action<IReadOnlyList<string>>? RefreshRequested;
    /// <summary>"File to Vault" for the selected message.</summary>
    public event Action<EmailMessage>? RequestFile;
    /// <summary>"Edit" on a saved draft: the host opens it in a composer.</summary>
    public event Action<EmailMessage>? RequestEditSavedDraft;
    /// <summary>Reply all to the selected message (the host opens the composer).</summary>
    public event Action<EmailMessage>? ReplyAllRequested;
    /// <summary>Forward the selected message (the host opens the composer).</summary>
    public event Action<EmailMessage>? ForwardRequested;
    /// <summary>"Reply" on a row: the host opens a composer replying to the message.</summary>
    public event Action<EmailMessage>? ReplyRequested;

    // ------------------------------------------------------------------ commands

    public ICommand RefreshCommand { get; }
    public ICommand LoadNextPageCommand { get; }
    public ICommand LoadPreviousPageCommand { get; }
    /// <summary>Sorts by the order given as parameter (one of <see cref="SortOrders"/>).</summary>
    public ICommand SortCommand { get; }
    public ICommand ClearSearchCommand { get; }
    /// <summary>Shows the Inbox of the account whose id is the parameter (or "All inboxes").</summary>
    public ICommand MailboxSelectedCommand { get; }
    /// <summary>The row actions take the row (EmailSummary or EmailMessage) as parameter; without one, the selection.</summary>
    public ICommand MarkAsReadCommand { get; }
    public ICommand MarkAsUnreadCommand { get; }
    public ICommand ArchiveEmailCommand { get; }
    public ICommand MarkAsSpamCommand { get; }
    public ICommand NotJunkCommand { get; }
    /// <summary>Moves the selection to the folder path given as parameter.</summary>
    public ICommand MoveEmailCommand { get; }
    public ICommand DeleteEmailCommand { get; }
    public ICommand ReplyAllCommand { get; }
    public ICommand ForwardCommand { get; }
    public ICommand FileCommand { get; }
    public ICommand EditDraftCommand { get; }
    /// <summary>Sorts the account's uncategorised mail into categories in the background.</summary>
    public ICommand CategorizeCommand { get; }
    /// <summary>Asks the ML engine again whether each message on the page is high-importance.</summary>
    public ICommand RecheckImportanceCommand { get; }
    /// <summary>Reply to the row given as parameter (the selection without).</summary>
    public ICommand ReplyCommand { get; }
    /// <summary>Opens the block-sender dialog for the row's sender.</summary>
    public ICommand BlockSenderCommand { get; }
    /// <summary>Ticks rows by the parameter: "All", "None", "Read" or "Unread".</summary>
    public ICommand SelectCommand { get; }
    /// <summary>A row's box was ticked or cleared.</summary>
    public ICommand CheckedChangedCommand { get; }
    public ICommand ArchiveSelectedCommand { get; }
    public ICommand DeleteSelectedCommand { get; }
    public ICommand MarkSelectedReadCommand { get; }
    public ICommand MarkSelectedUnreadCommand { get; }
    /// <summary>Fills <see cref="MoveTargets"/> with the folders the ticked rows can go to.</summary>
    public ICommand OpenMoveTargetsCommand { get; }
    /// <summary>Asks for a name, creates the folder and moves the ticked rows into it.</summary>
    public ICommand CreateFolderCommand { get; }

    // ------------------------------------------------------------------ bulk selection

    /// <summary>The folders offered by "Move to".</summary>
    public ObservableCollection<MoveTargetFolder> MoveTargets { get; } = new();

    /// <summary>Some rows are ticked: the bulk bar shows instead of the list actions.</summary>
    public bool HasSelection => Emails.Any(e => e.IsChecked);

    public string SelectionLabel => $"{Emails.Count(e => e.IsChecked)} selected";

    private List<EmailSummary> Checked() => Emails.Where(e => e.IsChecked).ToList();

    private List<EmailSummary>? CheckedOrNull() => Checked() is { Count: > 0 } rows ? rows : null;

    private void RaiseSelection()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectionLabel));
    }

    private void Select(string? which)
    {
        foreach (var row in Emails)
            row.IsChecked = which switch
            {
                "All" => true,
                "Read" => row.IsRead,
                "Unread" => !row.IsRead,
                _ => false,
            };
        RaiseSelection();
    }

    /// <summary>The account the bulk actions work in: the ticked rows', else the one shown.</summary>
    private string? BulkAccountId()
        => Checked().Select(r => r.AccountId).FirstOrDefault()
           ?? (UnifiedInbox.Is(CurrentAccountId) ? null : CurrentAccountId);

    private async Task LoadMoveTargetsAsync()
    {
        var accountId = BulkAccountId();
        var folders = string.IsNullOrEmpty(accountId) ? new List<Folder>() : await _dataStore.GetFoldersAsync(accountId) ?? new List<Folder>();
        await _dispatcher.InvokeAsync(() =>
        {
            MoveTargets.Clear();
            foreach (var folder in FlattenFolders(folders)
                         .Where(f => !string.IsNullOrEmpty(f.Path) && f.Path != CurrentFolderName)
                         .OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
                MoveTargets.Add(new MoveTargetFolder { Name = folder.Name, Path = folder.Path });
        });
    }

    private async Task CreateFolderAndMoveAsync()
    {
        var accountId = BulkAccountId();
        var service = string.IsNullOrEmpty(accountId) ? null : _accountManager.GetServiceForAccount(accountId);
        if (service == null) return;
        var name = (await _dialogService.GetInputAsync("New folder", "Name of the new folder:"))?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        try
        {
            await service.CreateFolderAsync(name);
            var folders = await service.GetFoldersAsync();
            await _dataStore.SaveFoldersAsync(folders, accountId!);
            RefreshRequested?.Invoke(new[] { accountId! });
            var path = FlattenFolders(folders).FirstOrDefault(f => f.Name == name)?.Path ?? name;
            if (CheckedOrNull() is { } rows) await MoveToAsync(rows, _ => Task.FromResult(path), "Couldn't move");
        }
        catch (Exception ex)
        {
            _logger.LogError("[EmailList] creating a folder failed", ex);
            _dialogService.ShowError("New folder", UserFacingError.Explain(ex, "The folder wasn't created."));
        }
    }

    private static IEnumerable<Folder> FlattenFolders(IEnumerable<Folder> folders)
        => folders.SelectMany(f => new[] { f }.Concat(FlattenFolders(f.Children ?? Enumerable.Empty<Folder>())));

    private async Task ReplyAsync(object? row)
    {
        var target = Targets(row).FirstOrDefault();
        if (target == null) return;
        var email = SelectedEmail?.Id == target.Id ? SelectedEmail : await _dataStore.GetEmailByIdAsync(target.Id);
        if (email == null) return;
        await _readingPane.EnsureBodyLoadedAsync(email, false, _logger);
        ReplyRequested?.Invoke(email);
    }

    /// <summary>Reloads the page when a sync changed the folder on show (or an inbox under "All inboxes").</summary>
    public void ReloadIfShowing(string folderPath)
    {
        if (IsSearchActive || string.IsNullOrEmpty(CurrentAccountId)) return;
        if (!string.Equals(folderPath, CurrentFolderName, StringComparison.OrdinalIgnoreCase)) return;
        LoadPageAsync().SafeFireAndForget(_logger, nameof(ReloadIfShowing));
    }

    // ------------------------------------------------------------------ state

    public ObservableCollection<EmailSummary> Emails { get; } = new();

    private EmailSummary? _selectedSummary;
    /// <summary>The selected row; selecting one loads the message into the reading pane.</summary>
    public EmailSummary? SelectedSummary
    {
        get => _selectedSummary;
        set
        {
            // Setting the same row again still reloads it (the voice "read it" path relies on it).
            _selectedSummary = value;
            OnPropertyChanged();
            if (value == null)
            {
                SelectedEmail = null;
                return;
            }
            ShowSelectedAsync(value).SafeFireAndForget(_logger, nameof(ShowSelectedAsync));
        }
    }

    private EmailMessage? _selectedEmail;
    /// <summary>The full message of the selected row.</summary>
    public EmailMessage? SelectedEmail
    {
        get => _selectedEmail;
        private set
        {
            if (ReferenceEquals(_selectedEmail, value)) return;
            _selectedEmail = value;
            OnPropertyChanged();
            NotifyCommands();
        }
    }

    private string _currentAccountId = string.Empty;
    /// <summary>The account shown, or <see cref="UnifiedInbox.AccountId"/> for "All inboxes".</summary>
    public string CurrentAccountId
    {
        get => _currentAccountId;
        private set
        {
            if (_currentAccountId == value) return;
            _currentAccountId = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsUnifiedView));
            OnPropertyChanged(nameof(Title));
        }
    }

    private string _currentFolderName = string.Empty;
    /// <summary>The path of the folder shown.</summary>
    public string CurrentFolderName
    {
        get => _currentFolderName;
        private set
        {
            if (_currentFolderName == value) return;
            _currentFolderName = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Title));
        }
    }

    /// <summary>"All inboxes" is on show.</summary>
    public bool IsUnifiedView => UnifiedInbox.Is(CurrentAccountId);

    private bool _isSearchActive;
    /// <summary>The list shows search results rather than a folder.</summary>
    public bool IsSearchActive
    {
        get => _isSearchActive;
        private set
        {
            if (_isSearchActive == value) return;
            _isSearchActive = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Title));
            (ClearSearchCommand as IRelayCommand)?.NotifyCanExecuteChanged();
        }
    }

    private string _searchTitle = string.Empty;
    public string SearchTitle
    {
        get => _searchTitle;
        private set { _searchTitle = value; OnPropertyChanged(); OnPropertyChanged(nameof(Title)); }
    }

    /// <summary>The heading over the list: the search, "All inboxes" or the folder's name.</summary>
    public string Title => IsSearchActive
        ? SearchTitle
        : IsUnifiedView
            ? UnifiedInbox.Title
            : LastSegment(CurrentFolderName);

    private bool _showUnreadOnly;
    /// <summary>The Unread filter; switching it reloads from the first page.</summary>
    public bool ShowUnreadOnly
    {
        get => _showUnreadOnly;
        set
        {
            if (_showUnreadOnly == value) return;
            _showUnreadOnly = value;
            OnPropertyChanged();
            ReloadFromFirstPageAsync().SafeFireAndForget(_logger, nameof(ShowUnreadOnly));
        }
    }

    private string _sortOrder = "DateDesc";
    public string SortOrder
    {
        get => _sortOrder;
        private set { if (_sortOrder == value) return; _sortOrder = value; OnPropertyChanged(); }
    }

    private int _currentPage = 1;
    public int CurrentPage
    {
        get => _currentPage;
        private set { if (_currentPage == value) return; _currentPage = value; OnPropertyChanged(); OnPropertyChanged(nameof(PageLabel)); }
    }

    private int _totalCount;
    /// <summary>How many messages the folder (or search) holds under the current filter.</summary>
    public int TotalCount
    {
        get => _totalCount;
        private set
        {
            if (_totalCount == value) return;
            _totalCount = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PageLabel));
            OnPropertyChanged(nameof(HasNextPage));
        }
    }

    public bool HasNextPage => CurrentPage * PageSize < TotalCount;

    /// <summary>"1–50 of 230"; empty with nothing to show.</summary>
    public string PageLabel => TotalCount == 0
        ? string.Empty
        : $"{(CurrentPage - 1) * PageSize + 1}–{Math.Min(CurrentPage * PageSize, TotalCount)} of {TotalCount}";

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        private set { if (_isLoading == value) return; _isLoading = value; OnPropertyChanged(); NotifyCommands(); }
    }

    /// <summary>Whether mail from this sender is blocked for this account (no new-mail notice for it).</summary>
    public bool WillBlock(string accountId, string from)
    {
        if (_blockedSenders == null || string.IsNullOrWhiteSpace(from)) return false;
        var mailbox = _accountManager.Accounts.FirstOrDefault(a => a.Id == accountId)?.EmailAddress;
        return !string.IsNullOrEmpty(mailbox) && _blockedSenders.Match(mailbox, from) != null;
    }

    // ------------------------------------------------------------------ loading

    /// <summary>Shows the first page of a folder of an account (or of "All inboxes").</summary>
    public async Task LoadEmailsForFolder(string folderPath, string accountId)
    {
        if (string.IsNullOrEmpty(folderPath) || string.IsNullOrEmpty(accountId)) return;
        _beforeSearch = null;
        _searchResults = new List<EmailSummary>();
        await _dispatcher.InvokeAsync(() =>
        {
            // Another folder: the row selected in the old one is not selected here.
            if (accountId != CurrentAccountId || folderPath != CurrentFolderName)
            {
                _selectedSummary = null;
                OnPropertyChanged(nameof(SelectedSummary));
                SelectedEmail = null;
            }
            IsSearchActive = false;
            CurrentAccountId = accountId;
            CurrentFolderName = folderPath;
            CurrentPage = 1;
        });
        await LoadPageAsync();
    }

    /// <summary>Shows search results (from the store) in place of the folder.</summary>
    public void LoadSearchResults(IEnumerable<EmailSummary> results, string title)
        => ShowSearchResults((results ?? Enumerable.Empty<EmailSummary>()).ToList(), title);

    /// <summary>Shows search results given as full messages.</summary>
    public void LoadSearchResults(IEnumerable<EmailMessage> results, string title)
        => ShowSearchResults((results ?? Enumerable.Empty<EmailMessage>()).Where(m => m != null).Select(ToSummary).ToList(), title);

    private void ShowSearchResults(List<EmailSummary> results, string title)
    {
        _dispatcher.Invoke(() =>
        {
            // The folder to return to is the one shown before the FIRST search of a row of searches.
            if (!IsSearchActive && !string.IsNullOrEmpty(CurrentFolderName))
                _beforeSearch = (CurrentFolderName, CurrentAccountId);
            _searchResults = results;
            SearchTitle = title ?? string.Empty;
            IsSearchActive = true;
            CurrentPage = 1;
            ShowSearchPage();
        });
    }

    /// <summary>Empties the list (no account left).</summary>
    public void ClearEmails()
    {
        _loadVersion++;
        _dispatcher.Invoke(() =>
        {
            _beforeSearch = null;
            _searchResults = new List<EmailSummary>();
            IsSearchActive = false;
            Emails.Clear();
            SelectedSummary = null;
            CurrentAccountId = string.Empty;
            CurrentFolderName = string.Empty;
            CurrentPage = 1;
            TotalCount = 0;
        });
    }

    private async Task ReloadFromFirstPageAsync()
    {
        await _dispatcher.InvokeAsync(() => CurrentPage = 1);
        if (IsSearchActive) _dispatcher.Invoke(ShowSearchPage);
        else await LoadPageAsync();
    }

    private async Task GoToPageAsync(int page)
    {
        if (page < 1) return;
        await _dispatcher.InvokeAsync(() => CurrentPage = page);
        if (IsSearchActive) _dispatcher.Invoke(ShowSearchPage);
        else await LoadPageAsync();
    }

    private async Task SortAsync(string? order)
    {
        if (string.IsNullOrEmpty(order) || !SortOrders.Contains(order)) return;
        await _dispatcher.InvokeAsync(() => SortOrder = order);
        await ReloadFromFirstPageAsync();
    }

    private async Task ClearSearchAsync()
    {
        var back = _beforeSearch;
        if (back is { } previous)
        {
            await LoadEmailsForFolder(previous.Folder, previous.AccountId);
            return;
        }
        await _dispatcher.InvokeAsync(() =>
        {
            IsSearchActive = false;
            _searchResults = new List<EmailSummary>();
            Emails.Clear();
            TotalCount = 0;
        });
    }

    private async Task LoadPageAsync()
    {
        var version = ++_loadVersion;
        var accountId = CurrentAccountId;
        var folder = CurrentFolderName;
        var page = CurrentPage;
        var unreadOnly = ShowUnreadOnly;
        var sort = SortOrder;

        await _dispatcher.InvokeAsync(() => IsLoading = true);
        try
        {
            List<EmailSummary> rows;
            int total;
            if (UnifiedInbox.Is(accountId))
            {
                // Every account's inbox up to this page, merged newest first and cut to the page.
                var all = new List<EmailSummary>();
                total = 0;
                foreach (var account in _accountManager.Accounts.ToList())
                {
                    all.AddRange(await _dataStore.GetEmailSummariesAsync(folder, account.Id, 1, page * PageSize, unreadOnly, sort));
                    total += await _dataStore.GetEmailCountAsync(folder, account.Id, unreadOnly);
                }
                rows = sort == "DateDesc"
                    ? UnifiedInbox.MergePage(all, page, PageSize)
                    : Sort(all, sort).Skip((page - 1) * PageSize).Take(PageSize).ToList();
            }
            else
            {
                rows = await _dataStore.GetEmailSummariesAsync(folder, accountId, page, PageSize, unreadOnly, sort);
                total = await _dataStore.GetEmailCountAsync(folder, accountId, unreadOnly);
            }

            // A newer load (another folder, page or filter) has started meanwhile: this one is stale.
            if (version != _loadVersion) return;
            rows = rows.Where(r => !r.IsDeleted).ToList();
            await _dispatcher.InvokeAsync(() =>
            {
                var keep = SelectedSummary?.Id;
                Emails.Clear();
                foreach (var row in rows) Emails.Add(row);
                TotalCount = total;
                // The selected row stays selected when it is still on the page (a refresh).
                if (keep != null && Emails.FirstOrDefault(e => e.Id == keep) is { } again)
                    _selectedSummary = again;
                NotifyCommands();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError("[EmailList] loading the folder failed", ex);
        }
        finally
        {
            if (version == _loadVersion) await _dispatcher.InvokeAsync(() => IsLoading = false);
        }
    }

    private void ShowSearchPage()
    {
        var filtered = (ShowUnreadOnly ? _searchResults.Where(r => !r.IsRead) : _searchResults)
            .Where(r => !r.IsDeleted);
        var sorted = Sort(filtered, SortOrder).ToList();
        Emails.Clear();
        foreach (var row in sorted.Skip((CurrentPage - 1) * PageSize).Take(PageSize)) Emails.Add(row);
        TotalCount = sorted.Count;
        NotifyCommands();
    }

    private static IEnumerable<EmailSummary> Sort(IEnumerable<EmailSummary> rows, string order) => order switch
    {
        "DateAsc" => rows.OrderBy(r => r.ReceivedDate),
        "SenderAsc" => rows.OrderBy(r => r.From, StringComparer.CurrentCultureIgnoreCase),
        "SenderDesc" => rows.OrderByDescending(r => r.From, StringComparer.CurrentCultureIgnoreCase),
        "SubjectAsc" => rows.OrderBy(r => r.Subject, StringComparer.CurrentCultureIgnoreCase),
        "SubjectDesc" => rows.OrderByDescending(r => r.Subject, StringComparer.CurrentCultureIgnoreCase),
        _ => rows.OrderByDescending(r => r.ReceivedDate),
    };

    private async Task RefreshAsync()
    {
        var accountIds = IsUnifiedView
            ? _accountManager.Accounts.Select(a => a.Id).ToList()
            : new List<string> { CurrentAccountId };
        RefreshRequested?.Invoke(accountIds);

        // Search results are not a folder: the refresh goes to the folder the search came from.
        var folder = IsSearchActive ? _beforeSearch?.Folder : CurrentFolderName;
        if (!string.IsNullOrEmpty(folder))
            foreach (var id in accountIds)
                _jobManager.EnqueueFolderSync(id, folder, true);

        if (!IsSearchActive) await LoadPageAsync();
    }

    // ------------------------------------------------------------------ selection

    private async Task ShowSelectedAsync(EmailSummary summary)
    {
        try
        {
            var email = await _dataStore.GetEmailByIdAsync(summary.Id);
            // The person moved on to another row while this one loaded.
            if (!ReferenceEquals(summary, _selectedSummary)) return;
            await _dispatcher.InvokeAsync(() =>
            {
                SelectedEmail = email;
                _readingPane.DisplayedEmail = email;
            });
            if (email == null) return;

            await _readingPane.EnsureBodyLoadedAsync(email, false, _logger);
            if (!email.IsRead) await SetReadAsync(summary, true);
        }
        catch (Exception ex)
        {
            _logger.LogError("[EmailList] opening the message failed", ex);
        }
    }

    /// <summary>The row Edit draft acts on when it is a saved draft (in the account's Drafts folder); else null.</summary>
    private EmailSummary? DraftRow(object? row) =>
        Targets(row).FirstOrDefault() is { } t && FolderKindHelper.IsDraftsPath(t.FolderPath) ? t : null;

    private async Task EditDraftAsync(object? row)
    {
        var target = DraftRow(row);
        if (target == null) return;
        var draft = await _dataStore.GetEmailByIdAsync(target.Id);
        if (draft != null) RequestEditSavedDraft?.Invoke(draft);
    }

    // ------------------------------------------------------------------ row actions

    /// <summary>The rows a command acts on: the parameter's row, else the selection.</summary>
    private List<EmailSummary> Targets(object? parameter)
    {
        switch (parameter)
        {
            case EmailSummary s:
                return new List<EmailSummary> { s };
            case EmailMessage m:
                return new List<EmailSummary> { Emails.FirstOrDefault(e => e.Id == m.Id) ?? ToSummary(m) };
            case IEnumerable<EmailSummary> many:
                return many.ToList();
        }
        if (SelectedSummary != null) return new List<EmailSummary> { SelectedSummary };
        return SelectedEmail != null ? new List<EmailSummary> { ToSummary(SelectedEmail) } : new List<EmailSummary>();
    }

    private async Task SetReadAsync(object? parameter, bool isRead)
    {
        var targets = Targets(parameter).Where(t => t.IsRead != isRead).ToList();
        if (targets.Count == 0) return;

        await _dispatcher.InvokeAsync(() =>
        {
            foreach (var t in targets)
            {
                t.IsRead = isRead;
                if (SelectedEmail?.Id == t.Id) SelectedEmail.IsRead = isRead;
            }
        });
        try
        {
            await _dataStore.UpdateReadStatusAsync(targets.Select(t => t.Id).ToList(), isRead);
            foreach (var group in targets.GroupBy(t => t.AccountId))
            {
                var service = _accountManager.GetServiceForAccount(group.Key);
                if (service == null) continue;
                foreach (var t in group)
                {
                    if (isRead) await service.MarkAsReadAsync(t.FolderPath, t.Uid);
                    else await service.MarkAsUnreadAsync(t.FolderPath, t.Uid);
                }
            }
        }
        catch (Exception ex)
        {
            // The local state stays; the next sync settles it with the server.
            _logger.LogWarning($"[EmailList] read state not sent to the server ({ex.GetType().Name})");
        }
    }

    /// <summary>Moves the rows back to the Inbox, then offers to unblock the sender of each one moved.</summary>
    private async Task NotJunkAsync(object? parameter)
    {
        var targets = Targets(parameter);
        var moved = await MoveToAsync(targets, _ => Task.FromResult(UnifiedInbox.FolderPath), "Couldn't move to Inbox");
        foreach (var row in targets.Where(t => moved.Contains(t.Id)))
            if (_blockSender != null) await _blockSender.OfferUnblockAsync(row.AccountId, row.From);
    }

    private async Task<List<string>> MoveToAsync(object? parameter, Func<IEmailService, Task<string>> destinationOf, string failTitle)
    {
        var targets = Targets(parameter);
        if (targets.Count == 0) return new();
        var moved = new List<string>();
        try
        {
            foreach (var group in targets.GroupBy(t => t.AccountId))
            {
                var service = _accountManager.GetServiceForAccount(group.Key);
                if (service == null)
                {
                    _dialogService.ShowError(failTitle, "This account is not connected.");
                    continue;
                }
                var destination = await destinationOf(service);
                if (string.IsNullOrEmpty(destination)) continue;
                foreach (var t in group)
                {
                    if (string.Equals(t.FolderPath, destination, StringComparison.Ordinal)) continue;
                    await service.MoveMessageAsync(t.Uid, t.FolderPath, destination);
                    moved.Add(t.Id);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("[EmailList] move failed", ex);
            _dialogService.ShowError(failTitle, UserFacingError.Explain(ex, "The message wasn't moved."));
        }
        finally
        {
            if (moved.Count > 0)
            {
                await _dataStore.DeleteEmailsByIdAsync(moved);
                RemoveRows(moved);
            }
        }
        return moved;
    }

    private async Task DeleteAsync(object? parameter)
    {
        var targets = Targets(parameter);
        if (targets.Count == 0) return;
        var ids = targets.Select(t => t.Id).ToList();

        // The rows are marked deleted first, so they leave the list at once, even offline.
        await _dataStore.UpdateDeletedStatusAsync(ids, true);
        RemoveRows(ids);

        var failed = false;
        foreach (var group in targets.GroupBy(t => t.AccountId))
        {
            var service = _accountManager.GetServiceForAccount(group.Key);
            if (service == null) { failed = true; continue; }
            foreach (var t in group)
            {
                try
                {
                    await service.DeleteMessageAsync(t.FolderPath, t.Uid);
                    await _dataStore.DeleteEmailsByIdAsync(new[] { t.Id });
                }
                catch (Exception ex)
                {
                    failed = true;
                    _logger.LogWarning($"[EmailList] server delete deferred ({ex.GetType().Name})");
                }
            }
        }
        // What the server didn't take is retried by the pending-deletes job.
        if (failed) _jobManager.EnqueuePendingDeletes();
    }

    private void RemoveRows(IEnumerable<string> ids)
    {
        var gone = new HashSet<string>(ids);
        _dispatcher.Invoke(() =>
        {
            foreach (var row in Emails.Where(e => gone.Contains(e.Id)).ToList())
            {
                Emails.Remove(row);
                TotalCount = Math.Max(0, TotalCount - 1);
            }
            _searchResults.RemoveAll(r => gone.Contains(r.Id));
            if (SelectedSummary != null && gone.Contains(SelectedSummary.Id)) SelectedSummary = null;
            else if (SelectedEmail != null && gone.Contains(SelectedEmail.Id)) SelectedEmail = null;
            if (_readingPane.DisplayedEmail != null && gone.Contains(_readingPane.DisplayedEmail.Id))
                _readingPane.DisplayedEmail = null;
        });
    }

    private void Categorize()
    {
        var ids = IsUnifiedView
            ? _accountManager.Accounts.Select(a => a.Id).ToList()
            : new List<string> { CurrentAccountId };
        foreach (var id in ids) _jobManager.EnqueueBulkCategorize(id);
    }

    private async Task RecheckImportanceAsync()
    {
        if (_mlEngineApi == null) return;
        var rows = Emails.ToList();
        var updates = new List<(string Id, bool IsPriority)>();
        string? refused = null;
        var answered = 0;
        foreach (var row in rows)
        {
            var email = await _dataStore.GetEmailByIdAsync(row.Id);
            if (email == null) continue;
            var result = await _mlEngineApi.PredictImportanceAsync(email);
            if (!result.Success) { refused ??= result.Error; continue; }
            answered++;
            if (result.Value != row.IsHighPriority) updates.Add((row.Id, result.Value));
        }
        // When no message got an answer, the engine's reason is shown (e.g. the plan's AI check).
        if (answered == 0 && refused != null) _dialogService.ShowError("Recheck importance", refused);
        if (updates.Count == 0) return;
        await _dataStore.UpdateEmailPriorityAsync(updates);
        var changed = updates.ToDictionary(u => u.Id, u => u.IsPriority);
        await _dispatcher.InvokeAsync(() =>
        {
            foreach (var row in Emails)
                if (changed.TryGetValue(row.Id, out var high)) row.IsHighPriority = high;
        });
    }

    private void NotifyCommands()
    {
        foreach (var command in new[]
                 {
                     RefreshCommand, LoadNextPageCommand, LoadPreviousPageCommand, ReplyAllCommand, ForwardCommand,
                     FileCommand, CategorizeCommand, RecheckImportanceCommand,
                 })
        {
            (command as IRelayCommand)?.NotifyCanExecuteChanged();
        }
    }

    /// <summary>The list row of a full message.</summary>
    private static EmailSummary ToSummary(EmailMessage m) => new()
    {
        Id = m.Id,
        Uid = m.Uid,
        AccountId = m.AccountId,
        FolderPath = m.FolderPath,
        From = m.From,
        To = m.To,
        Subject = m.Subject,
        Preview = m.Preview,
        HasAttachments = m.HasAttachments,
        ReceivedDate = m.ReceivedDate,
        IsRead = m.IsRead,
        IsDeleted = m.IsDeleted,
        IsHighPriority = m.IsHighPriority,
        IsLikelyMeeting = m.IsLikelyMeeting,
        Category = m.Category,
        HasDeadline = m.HasDeadline,
        DeadlineKind = m.DeadlineKind,
        DeadlineDueUtc = m.DeadlineDueUtc,
    };

    private static string LastSegment(string path)
    {
        if (string.IsNullOrEmpty(path)) return string.Empty;
        if (string.Equals(path, UnifiedInbox.FolderPath, StringComparison.OrdinalIgnoreCase)) return "Inbox";
        var cut = path.LastIndexOfAny(new[] { '/', '.' });
        return cut >= 0 && cut < path.Length - 1 ? path[(cut + 1)..] : path;
    }
}
