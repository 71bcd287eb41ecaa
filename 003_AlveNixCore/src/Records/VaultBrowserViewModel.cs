/*
 * Backs a paged browser over the records filed at a chosen location. It fetches each page through
 * the API client and copies the rows into the observable Items list. Setting Location, searching,
 * clearing and paging all go through LoadAsync, which cancels any request still in flight so that
 * only the newest response is applied. Flags and texts such as EmptyText, HasNextPage and
 * TotalText are computed when read, so the setters raise change notifications for them by name.
 * The paging commands are re-queried through RaiseCommands whenever the page changes or a load
 * finishes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Interfaces;

namespace AlveNix.Core.Records;

public class VaultBrowserViewModel : INotifyPropertyChanged
{
    private readonly RecordsSession _session;
    private readonly RecordsApiClient _api;
    private readonly ILoggerService _logger;
    /// <summary>
    /// Token source of the latest load; each load replaces it so that an earlier request can tell
    /// it has been superseded.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ObservableCollection<VaultRecordDto> Items { get; } = new();

    private FilingLocationNode? _location;
    private string _query = string.Empty;
    private bool _busy;
    private string? _error;
    private int _total;
    private int _page = 1;
    public int PageSize { get; } = 50;

    public VaultBrowserViewModel(RecordsSession session, RecordsApiClient api, ILoggerService logger)
    {
        _session = session;
        _api = api;
        _logger = logger;

        SearchCommand = new AsyncRelayCommand(() => LoadAsync(1));
        // Paging targets are relative to Page, which changes only after a load succeeds, so a
        // pending load does not shift them.
        NextPageCommand = new AsyncRelayCommand(() => LoadAsync(Page + 1), () => HasNextPage);
        PreviousPageCommand = new AsyncRelayCommand(() => LoadAsync(Page - 1), () => Page > 1);
        ClearCommand = new RelayCommand(() =>
        {
            Query = string.Empty;
            // Fire-and-forget reload of the first page, now with an empty query.
            _ = LoadAsync(1);
        });
    }

    public ICommand SearchCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand PreviousPageCommand { get; }
    public ICommand ClearCommand { get; }

    public FilingLocationNode? Location
    {
        get => _location;
        set
        {
            _location = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(LocationName));
            OnPropertyChanged(nameof(HasLocation));
            OnPropertyChanged(nameof(EmptyText));
            // Every assignment reloads page 1, even when the same node is set again.
            _ = LoadAsync(1);
        }
    }

    /// <summary>
    /// A location can be browsed only when it can be filed to and belongs to a workspace; LoadAsync
    /// applies the same test.
    /// </summary>
    public bool HasLocation => _location is { CanFile: true, WorkspaceId: not null };
    public string LocationName => _location?.Path ?? string.Empty;

    public string Query
    {
        get => _query;
        set { _query = value; OnPropertyChanged(); }
    }

    public bool IsBusy
    {
        get => _busy;
        private set { _busy = value; OnPropertyChanged(); OnPropertyChanged(nameof(EmptyText)); }
    }

    public string? Error
    {
        get => _error;
        private set { _error = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(_error);

    public int Total
    {
        get => _total;
        private set { _total = value; OnPropertyChanged(); OnPropertyChanged(nameof(TotalText)); OnPropertyChanged(nameof(HasNextPage)); }
    }

    public int Page
    {
        get => _page;
        private set { _page = value; OnPropertyChanged(); OnPropertyChanged(nameof(PageText)); OnPropertyChanged(nameof(HasNextPage)); RaiseCommands(); }
    }

    /// <summary>
    /// With 50 per page and Total 120, page 2 gives 100 &lt; 120, so a next page exists; page 3
    /// gives 150, so there is none.
    /// </summary>
    public bool HasNextPage => Page * PageSize < Total;
    public string PageText => Total != 0 ? $"Page {Page}" : string.Empty;

    public string TotalText => Total switch
    {
        0 => string.Empty,
        1 => "1 record",
        _ => $"{Total:N0} records"
    };

    public string EmptyText => HasLocation
        ? (IsBusy ? "Loading…" : (string.IsNullOrWhiteSpace(Query) ? "Nothing has been filed here yet." : "Nothing here matches that."))
        : "Pick a " + _session.Vocabulary.ToLowerInvariant() + " or folder to see what has been filed there.";

    public bool IsEmpty => Items.Count == 0;

    public async Task LoadAsync(int page)
    {
        // Without a browsable location, any running load is cancelled and the view is reset to
        // empty without calling the API.
        if (!HasLocation || _location?.WorkspaceId is not { } workspaceId)
        {
            _cts?.Cancel();
            IsBusy = false;
            Items.Clear();
            Total = 0;
            Error = null;
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(EmptyText));
            return;
        }
        // Pages are 1-based; the PreviousPage command's can-execute test also blocks going below
        // page 1.
        if (page < 1) return;

        _cts?.Cancel();
        // The local copy lets this call check its own token even after a newer call has replaced
        // _cts.
        var cts = _cts = new CancellationTokenSource();
        IsBusy = true;
        Error = null;

        try
        {
            // Only folder nodes narrow the browse; other kinds pass a null folder id.
            Guid? folderId = _location.Kind == "Folder" ? _location.Id : null;
            var (items, total, error) = await _api.BrowseAsync(workspaceId, folderId, Query, page, PageSize, cts.Token);
            // A load that started during the await now owns the view, so this result is dropped.
            if (cts.IsCancellationRequested) return;

            Items.Clear();
            foreach (var r in items) Items.Add(r);
            Total = total;
            Page = page;
            Error = error;
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer selection.
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[Records] vault browse failed: " + ex.Message);
            Error = "Couldn't reach the Vault. What you filed is safe — try again in a moment.";
        }
        finally
        {
            // Skipped when superseded, so the busy state and notifications of the newer load are
            // not overwritten.
            if (!cts.IsCancellationRequested)
            {
                IsBusy = false;
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(EmptyText));
                RaiseCommands();
            }
        }
    }

    public event Action<string>? ShowInMailboxRequested;

    /// <summary>
    /// Rows whose source id is null or blank raise nothing.
    /// </summary>
    public ICommand ShowInMailboxCommand => new RelayCommand<VaultRecordDto?>(r =>
    {
        if (!string.IsNullOrWhiteSpace(r?.SourceId)) ShowInMailboxRequested?.Invoke(r.SourceId);
    });

    private void RaiseCommands()
    {
        ((AsyncRelayCommand)NextPageCommand).NotifyCanExecuteChanged();
        ((AsyncRelayCommand)PreviousPageCommand).NotifyCanExecuteChanged();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
