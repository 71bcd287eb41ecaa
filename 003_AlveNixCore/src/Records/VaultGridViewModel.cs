namespace AlveNix.Core.Records;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Services;

/// <summary>
/// The Height-style Vault grid. Search box, filter chips, and a sortable
/// table in place of a card list — the layout a compliance officer expects
/// when they live in this thing all day.
/// </summary>
public class VaultGridViewModel : INotifyPropertyChanged
{
    private readonly RecordsSession _session;
    private readonly RecordsApiClient _api;
    private readonly IdentitySession _identity;
    private readonly ILinkService _links;
    private readonly IFileService _files;
    private readonly IDialogService _dialogs;
    private readonly ILoggerService _logger;
    private CancellationTokenSource? _cts;
    private bool _busy;
    private string? _error;
    private int _total;
    private int _page;
    public ObservableCollection<VaultRecordDto> Items { get; } = new();
    public int PageSize { get; } = 50;

    // filters
    private string _query = string.Empty;
    private int _channelIndex;
    private DateTime? _fromDate;
    private DateTime? _toDate;
    private bool _includeArchived;

    /// <summary>
    /// The location scope as a tree-pick popup.
    /// </summary>
    private FilingLocationNode? _treeRoot;
    // Workspace / Folder hierarchy flattened to rows for a "directory"
    // navigation list. Rebuilt from the session's tree in
    // EnsureLocationTree; the toggle command flips IsExpanded and calls
    // RebuildLocationRows. Empty when the tree hasn't loaded yet.
    public IReadOnlyList<string> ChannelOptions { get; } = new[] { "All channels", "Email", "Conversation", "Chat", "Meeting" };
    private bool _treeStale = true;
    public ObservableCollection<FilingLocationNode> LocationRows { get; } = new();


    private FilingLocationNode? _location;
    private bool _isLocationPickerOpen;

    private string _sortColumn = "date";

    private bool _sortDescending = true;

    private VaultRecordDto? _selectedRecord;
    private RecordDetailDto? _detail;

    public VaultGridViewModel(
        RecordsSession session,
        RecordsApiClient api,
        IdentitySession identity,
        ILinkService links,
        IFileService files,
        IDialogService dialogs,
        ILoggerService logger)
    {
        _session = session;
        _api = api;
        _identity = identity;
        _links = links;
        _files = files;
        _dialogs = dialogs;
        _logger = logger;

        // Page is 0 until the first successful load, so Refresh and activation fall back to page
        // 1.
        RefreshCommand = new AsyncRelayCommand(() => LoadAsync(Page == 0 ? 1 : Page));
        SearchCommand = new AsyncRelayCommand(() => LoadAsync(1));
        // HasNextPage and Page > 1 gate these commands; RaisePagerCommands must run whenever Page
        // or Total changes or the buttons go stale.
        NextPageCommand = new AsyncRelayCommand(() => LoadAsync(Page + 1), () => HasNextPage);
        PreviousPageCommand = new AsyncRelayCommand(() => LoadAsync(Page - 1), () => Page > 1);
        ClearFiltersCommand = new AsyncRelayCommand(ClearFiltersAsync);
        SortByCommand = new AsyncRelayCommand<string?>(SortByAsync);
        SelectLocationCommand = new RelayCommand<FilingLocationNode?>(SelectLocation);
        ClearLocationCommand = new AsyncRelayCommand(() => { SetLocation(null); IsLocationPickerOpen = false; return LoadAsync(1); });
        OpenInVaultCommand = new AsyncRelayCommand<VaultRecordDto?>(OpenInVaultAsync);
        OpenMessageCommand = new RelayCommand<VaultRecordDto?>(r =>
        {
            if (!string.IsNullOrWhiteSpace(r?.SourceId))
            {
                ShowInMailboxRequested?.Invoke(r!);
            }
        });
        UnfileCommand = new AsyncRelayCommand<VaultRecordDto?>(UnfileAsync);
        DownloadObjectCommand = new AsyncRelayCommand<RecordObjectDto?>(DownloadObjectAsync);

        // Only marks the tree stale; rows are rebuilt the next time the picker opens.
        _session.Changed += () =>
        {
            // Sibling clients change tabs, prefs, or the Vault name; let the
            // next open reload rather than trust whatever's on screen.
            _treeStale = true;
            OnPropertyChanged(nameof(IsVisible));
            OnPropertyChanged(nameof(WorkspaceWord));
        };
    }

    /// <summary>The preference gate — false when the admin has taken the
    /// section's tab away. The desktop hides the choice button itself.</summary>
    public bool IsVisible => _session.IsVisible;

    /// <summary>The user's chosen name for the Vault, for the column header.</summary>
    public string WorkspaceWord => _session.Vocabulary;

    public bool IsBusy
    {
        get => _busy;
        private set { _busy = value; OnPropertyChanged(nameof(IsBusy)); OnPropertyChanged(nameof(EmptyText)); }
    }

    public string? Error
    {
        get => _error;
        private set { _error = value; OnPropertyChanged(nameof(Error)); OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(_error);
    public int Total
    {
        get => _total;
        private set { _total = value; OnPropertyChanged(nameof(Total)); OnPropertyChanged(nameof(TotalText)); OnPropertyChanged(nameof(PageText)); OnPropertyChanged(nameof(HasNextPage)); }
    }

    public int Page
    {
        get => _page;
        private set { _page = value; OnPropertyChanged(nameof(Page)); OnPropertyChanged(nameof(PageText)); OnPropertyChanged(nameof(HasNextPage)); RaisePagerCommands(); }
    }

    /// <summary>
    /// Ceiling division, with an empty result still counting as one page: Total 101 at PageSize 50
    /// gives 3 pages, Total 0 gives 1.
    /// </summary>
    public int TotalPages => Total == 0 ? 1 : (Total + PageSize - 1) / PageSize;
    /// <summary>
    /// Page 2 with Total 100 gives 100 &lt; 100, false, so there is no page 3; with Total 101 it is
    /// true.
    /// </summary>
    public bool HasNextPage => Page * PageSize < Total;

    /// <summary>
    /// Page position for the footer. Empty while nothing is loaded so a
    /// fresh grid doesn't read "Page 1 of 1" before its first fetch.
    /// </summary>
    public string PageText => Total == 0 ? string.Empty : $"Page {Page} of {TotalPages}";
    public string TotalText => Total switch
    {
        0 => string.Empty,
        1 => "1 record",
        _ => $"{Total:N0} records",
    };

    public bool IsEmpty => Items.Count == 0;

    /// <summary>The table's quiet body copy — the grid has no card to say
    /// "nothing here" from, so it lives in the middle of the void instead.</summary>
    public string EmptyText => IsBusy ? "Loading…"
        : HasError ? string.Empty
        : HasAnyFilter ? "Nothing in the Vault matches these filters."
        : "Nothing has been filed yet.";

    public string Query
    {
        get => _query;
        set { _query = value; OnPropertyChanged(nameof(Query)); }
    }

    public int ChannelIndex
    {
        get => _channelIndex;
        // Setting a filter reloads from page 1 straight away; Query alone waits for SearchCommand.
        set { _channelIndex = value; OnPropertyChanged(nameof(ChannelIndex)); _ = LoadAsync(1); }
    }

    public DateTime? FromDate
    {
        get => _fromDate;
        set { _fromDate = value; OnPropertyChanged(nameof(FromDate)); _ = LoadAsync(1); }
    }

    public DateTime? ToDate
    {
        get => _toDate;
        set { _toDate = value; OnPropertyChanged(nameof(ToDate)); _ = LoadAsync(1); }
    }

    public bool IncludeArchived
    {
        get => _includeArchived;
        set { _includeArchived = value; OnPropertyChanged(nameof(IncludeArchived)); _ = LoadAsync(1); }
    }

    public bool HasAnyFilter =>
        !string.IsNullOrWhiteSpace(Query)
        || ChannelIndex > 0
        || FromDate.HasValue
        || ToDate.HasValue
        || IncludeArchived
        || _location is not null;

    private async Task ClearFiltersAsync()
    {
        // Fields are written directly so the setters don't start one reload per filter;
        // notifications and a single load follow.
        _query = string.Empty;
        _channelIndex = 0;
        _fromDate = null;
        _toDate = null;
        _includeArchived = false;
        SetLocation(null);
        foreach (var property in new[] { nameof(Query), nameof(ChannelIndex), nameof(FromDate), nameof(ToDate), nameof(IncludeArchived) })
        {
            OnPropertyChanged(property);
        }

        await LoadAsync(1);
    }

    /// <summary>
    /// Cached after the first build; a session change marks it stale
    /// in case folders were created elsewhere.
    /// </summary>
    public void EnsureLocationTree()
    {
        // The cached rows are reused only while the tree is fresh and not empty, so a tree that
        // built with no rows is rebuilt on each open.
        if (!_treeStale && LocationRows.Count > 0)
        {
            return;
        }

        // The root itself is never listed; only its descendants become rows.
        _treeRoot = new FilingLocationNode(_session.BuildTree(null, null), 0, null);

        // Expand everything two levels deep (top-level groups plus workspaces)
        // so the first open doesn't look like an empty popup.
        foreach (var node in _treeRoot.Flatten())
        {
            // Only depth-1 nodes with children start expanded, so rows show depth 1 and 2; deeper
            // nodes and the root start collapsed.
            node.IsExpanded = node.Depth == 1 && node.HasChildren;
        }

        RebuildLocationRows();
        _treeStale = false;
    }

    private void RebuildLocationRows()
    {
        LocationRows.Clear();
        if (_treeRoot is null)
        {
            return;
        }

        // Adds rows in depth-first order so children sit under their parent; collapsed nodes hide
        // their whole subtree.
        void Walk(FilingLocationNode node)
        {
            foreach (var child in node.Children)
            {
                LocationRows.Add(child);
                if (child.IsExpanded)
                {
                    Walk(child);
                }
            }
        }

        Walk(_treeRoot);
    }

    /// <summary>
    /// This getter builds a new command on each read; the view should bind it once.
    /// </summary>
    public ICommand ToggleLocationNodeCommand => new RelayCommand<FilingLocationNode?>(n =>
    {
        if (n is null || !n.HasChildren)
        {
            return;
        }

        n.IsExpanded = !n.IsExpanded;
        RebuildLocationRows();
    });

    /// <summary>The active scope; <see cref="LocationLabel"/> gives its path,
    /// or "Everywhere" when no node is selected.</summary>
    public FilingLocationNode? Location => _location;
    /// <summary>
    /// A selected node with an empty or null path still reads "Everywhere".
    /// </summary>
    public string LocationLabel => _location?.Path is { Length: > 0 } p ? p : "Everywhere";
    public bool HasLocation => _location is not null;

    /// <summary>True when the tree popup is open. Picking a
    /// workspace/folder row re-filters the grid.</summary>
    public bool IsLocationPickerOpen
    {
        get => _isLocationPickerOpen;
        set
        {
            _isLocationPickerOpen = value;

            // Build the tree on open when it's missing or stale.
            if (value)
            {
                EnsureLocationTree();
            }

            OnPropertyChanged(nameof(IsLocationPickerOpen));
        }
    }

    private void SelectLocation(FilingLocationNode? n)
    {
        if (n is null)
        {
            return;
        }

        // With null WorkspaceId the row is a synthetic group header, not a
        // real container; clicking it should expand/collapse rather than
        // silently re-filter by "no folder".
        if (!n.WorkspaceId.HasValue)
        {
            if (n.HasChildren)
            {
                n.IsExpanded = !n.IsExpanded;
                RebuildLocationRows();
            }

            return;
        }

        SetLocation(n);
        // Closing through the property keeps its change notification; the tree is only rebuilt on
        // open.
        IsLocationPickerOpen = false;
        _ = LoadAsync(1);
    }

    private void SetLocation(FilingLocationNode? n)
    {
        _location = n;
        OnPropertyChanged(nameof(Location));
        OnPropertyChanged(nameof(LocationLabel));
        OnPropertyChanged(nameof(HasLocation));
    }

    public string SortColumn
    {
        get => _sortColumn;
        private set { _sortColumn = value; OnPropertyChanged(nameof(SortColumn)); }
    }

    public bool SortDescending
    {
        get => _sortDescending;
        private set { _sortDescending = value; OnPropertyChanged(nameof(SortDescending)); }
    }

    private async Task SortByAsync(string? column)
    {
        if (string.IsNullOrEmpty(column))
        {
            return;
        }

        if (SortColumn == column)
        {
            SortDescending = !SortDescending;
        }
        else
        {
            SortColumn = column;

            // Dates and numbers are far more useful descending (newest / biggest
            // first); the text columns read best ascending.
            SortDescending = column is "date" or "filedAt" or "size";
        }

        await LoadAsync(1);
    }

    /// <summary>Called by the view when the Vault content control comes into
    /// view — a fresh fetch each time, because the drawer may have filed
    /// things since.</summary>
    public async Task OnActivatedAsync()
    {
        try
        {
            _logger.LogInformation("[Records] vault grid activated");

            // Session flags are refreshed first so visibility and vocabulary are current before
            // records load.
            if (_session.FlagsAreStale)
            {
                await _session.RefreshAsync();
            }

            // Reopening the grid keeps the current page instead of jumping back to the first.
            await LoadAsync(Page == 0 ? 1 : Page);
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[Records] vault grid activation failed: {ex}");
            Error = "Couldn't load the Vault — try Refresh.";
        }
    }

    public async Task LoadAsync(int page)
    {
        // Guards PreviousPage from page 1 and Refresh before any load; page numbers are 1-based.
        if (page < 1)
        {
            return;
        }

        // Cancelling the previous token makes an in-flight search drop its results and skip its
        // finally block, so only the newest request updates Items, paging and IsBusy.
        _cts?.Cancel();

        // Each load keeps its own local source; checks below use this one, not _cts, because a
        // newer call may already have replaced the field.
        var cts = new CancellationTokenSource();
        _cts = cts;

        IsBusy = true;
        Error = null;

        try
        {
            _logger.LogInformation($"[Records] vault grid loading page {page} (location={LocationLabel}, q='{Query}')");
            var filters = new VaultSearchFilters
            {
                Query = string.IsNullOrWhiteSpace(Query) ? null : Query,
                WorkspaceId = _location?.WorkspaceId,
                FolderId = _location?.Kind == "Folder" ? _location.Id : null,
                Channel = ChannelIndex > 0 ? ChannelOptions[ChannelIndex] : null,
                From = FromDate?.Date is { } f
                    ? new DateTimeOffset(DateTime.SpecifyKind(f, DateTimeKind.Local))
                    : null,

                // The chosen date is inclusive, so the range runs to the end
                // of that day.
                To = ToDate?.Date is { } t
                    ? new DateTimeOffset(DateTime.SpecifyKind(t.AddDays(1).AddTicks(-1), DateTimeKind.Local))
                    : null,
                IncludeArchived = IncludeArchived,
                Sort = SortColumn,
                Descending = SortDescending,
            };

            var (items, total, error) = await _api.SearchAsync(filters, page, PageSize, cts.Token);

            // A newer load started while this one awaited; writing its rows now would overwrite
            // fresher results.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            // Paths join client-side from the masterdata cache — no per-row
            // fetch.
            var masterData = _session.MasterData;
            foreach (var item in items)
            {
                var path = masterData?.PathOf(item.WorkspaceId, item.FolderId);
                // Rows whose workspace/folder the masterdata can't resolve, or when masterdata
                // hasn't loaded, show a dash rather than a blank cell.
                item.Path = path is { Length: > 0 } ? path : "—";
                // An unknown or missing document type gives an empty name, not null.
                item.DocumentTypeName = masterData?.DocumentTypes.FirstOrDefault(d => d.Id == item.DocumentTypeId)?.Name ?? string.Empty;
            }

            Items.Clear();
            foreach (var item in items)
            {
                Items.Add(item);
            }

            Total = total;
            Page = page;
            // The API can return rows and an error together; the error is shown without clearing
            // the rows.
            Error = error;

            // Clears a selection that is no longer on the current page so the detail pane doesn't
            // show a record the grid lost.
            if (SelectedRecord is not null && Items.All(i => i.Id != SelectedRecord.Id))
            {
                SelectedRecord = null;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[Records] vault grid load failed: {ex.Message}");
            Error = "Couldn't reach the Vault — try again in a moment.";
        }
        finally
        {
            // A superseded load leaves IsBusy alone so the spinner stays on until the newest
            // request finishes.
            if (!cts.IsCancellationRequested)
            {
                IsBusy = false;
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(EmptyText));
                OnPropertyChanged(nameof(HasAnyFilter));
                RaisePagerCommands();
            }
        }
    }

    public VaultRecordDto? SelectedRecord
    {
        get => _selectedRecord;
        set
        {
            _selectedRecord = value;
            OnPropertyChanged(nameof(SelectedRecord));
            OnPropertyChanged(nameof(HasSelection));

            // Detail is cleared at once so the pane never shows the previous record while the new
            // one loads.
            Detail = null;
            if (value is not null)
            {
                _ = LoadDetailAsync(value);
            }
        }
    }

    public bool HasSelection => _selectedRecord is not null;

    public RecordDetailDto? Detail
    {
        get => _detail;
        private set
        {
            _detail = value;
            OnPropertyChanged(nameof(Detail));
            OnPropertyChanged(nameof(HasDetail));
        }
    }

    public bool HasDetail => _detail is not null;

    public bool IsDetailLoading
    {
        get => _isDetailLoading;
        private set
        {
            _isDetailLoading = value;
            OnPropertyChanged(nameof(IsDetailLoading));
        }
    }

    /// <summary>
    /// Fired with a record when the user asks to see it in the mailbox
    /// the filing happened in.
    /// </summary>
    public event Action<VaultRecordDto>? ShowInMailboxRequested;
    private bool _isDetailLoading;

    private async Task LoadDetailAsync(VaultRecordDto record)
    {
        IsDetailLoading = true;

        try
        {
            // Errors from this fetch are not caught here; SelectedRecord starts it
            // fire-and-forget, so a failure is not shown in the grid.
            var detail = await _api.GetRecordAsync(record.Id.ToString());

            // The user may have picked another record while this fetch ran; only the
            // still-selected record's detail is kept.
            if (SelectedRecord?.Id == record.Id)
            {
                Detail = detail;
            }
        }
        finally
        {
            // Leaves the loading flag for the newer selection's own fetch to clear.
            if (SelectedRecord?.Id == record.Id)
            {
                IsDetailLoading = false;
            }
        }
    }

    // ----- commands -----

    /// <summary>
    /// Deep-link to the record in the Portal's Vault.
    /// </summary>
    private async Task OpenInVaultAsync(VaultRecordDto? record)
    {
        if (record is null)
        {
            return;
        }

        var portal = AppData.ApiEndpoints.PortalApiUrl.TrimEnd('/');
        // With no portal URL or no tenant there is no link to build, so the command does nothing.
        if (portal.Length == 0 || _identity.TenantId is not { } tenant)
        {
            return;
        }

        await _links.OpenAsync($"{portal}/vault/{tenant}/records/{record.Id}");
    }

    private async Task UnfileAsync(VaultRecordDto? record)
    {
        if (record is null)
        {
            return;
        }

        if (!await _dialogs.AskQuestionAsync(
                "Unfile from the Vault",
                $"Remove \"{record.Subject}\" from {record.Path}?\n\nThe Vault keeps its audit trail; the mail itself is untouched."))
        {
            return;
        }

        // A legal hold gets its own message; other refusals show the API's text or a general one.
        var (ok, error, legalHold) = await _api.UnfileAsync(record.Id.ToString(), null);

        if (!ok)
        {
            _dialogs.ShowError(
                "Can't unfile",
                legalHold ? "This record is under legal hold and can't be unfiled." : error ?? "The Vault refused the unfile.");
            return;
        }

        // Reloads the same page; if the unfiled record was the last on that page it may come back
        // empty.
        await LoadAsync(Page);
    }

    private async Task DownloadObjectAsync(RecordObjectDto? o)
    {
        // The record id comes from the current selection, so downloads only work for objects of
        // the selected record.
        var recordId = SelectedRecord?.Id;
        if (o is null || recordId is null)
        {
            return;
        }

        var (bytes, error) = await _api.DownloadObjectAsync(recordId.Value.ToString(), o.Id);
        if (bytes is null)
        {
            _dialogs.ShowError("Can't download", error ?? "The Vault didn't return the file.");
            return;
        }

        // A null result from SaveBytesAsync is taken as the user cancelling, so nothing is logged.
        if (await _files.SaveBytesAsync(o.FileName, bytes, o.MimeType) is not null)
        {
            _logger.LogInformation($"Records: saved {o.Kind} {o.SizeBytes}B from record {recordId}");
        }
    }

    public ICommand RefreshCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand PreviousPageCommand { get; }
    public ICommand ClearFiltersCommand { get; }
    public ICommand SortByCommand { get; }
    public ICommand SelectLocationCommand { get; }
    public ICommand ClearLocationCommand { get; }
    public ICommand OpenInVaultCommand { get; }
    public ICommand OpenMessageCommand { get; }
    public ICommand UnfileCommand { get; }
    public ICommand DownloadObjectCommand { get; }

    private void RaisePagerCommands()
    {
        ((AsyncRelayCommand)NextPageCommand).NotifyCanExecuteChanged();
        ((AsyncRelayCommand)PreviousPageCommand).NotifyCanExecuteChanged();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
