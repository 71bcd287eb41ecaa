using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.ViewModels;

namespace AlveNix.Core.Records;

/// <summary>
/// The folder filing window: a rule that files every message arriving in one mailbox folder into
/// one to five Vault places, automatically.
///
/// Because nobody confirms each filing, only places that accept automatic filing are offered and the
/// sensitivity stops at Internal; <see cref="FilingService.SetFolderRuleAsync"/> checks both again.
/// Mail already in the folder is left alone — the rule files the next message.
/// </summary>
public class FolderFilingViewModel : ViewModelBase
{
    private readonly FilingService _filing;
    private readonly RecordsSession _session;
    private readonly string _accountId;

    /// <summary>Every place automatic filing may go to, in tree order, once each.</summary>
    private readonly List<FilingLocationNode> _allPlaces;

    public FolderFilingViewModel(FilingService filing, RecordsSession session, string accountId, string folderPath, string folderName)
    {
        _filing = filing;
        _session = session;
        _accountId = accountId;
        FolderPath = folderPath;
        FolderName = string.IsNullOrWhiteSpace(folderName) ? folderPath : folderName;

        var root = new FilingLocationNode(session.BuildTree(string.Empty), 0);
        _allPlaces = root.Flatten()
            .Where(n => n.CanFile && n.WorkspaceId is { } ws && session.CanAutoFileTo(ws, FolderIdOf(n)))
            .DistinctBy(n => (n.WorkspaceId, FolderIdOf(n)))
            .ToList();

        // The rule this folder already has, if any, is what the window starts from.
        var existing = filing.Rules.Get(accountId, folderPath);
        if (existing != null)
        {
            foreach (var l in existing.Locations) Chosen.Add(l);
            _includeSubfolders = existing.IncludeSubfolders;
            _sensitivity = existing.Sensitivity <= RecordSensitivity.Internal ? existing.Sensitivity : RecordSensitivity.Internal;
        }
        HasRule = existing != null;

        // The rule that decides this folder now may be a parent folder's.
        var deciding = filing.RuleFor(accountId, folderPath);
        InheritedFrom = deciding != null && !string.Equals(deciding.FolderPath, folderPath, StringComparison.Ordinal)
            ? deciding.FolderPath
            : null;

        AddPlaceCommand = new RelayCommand<FilingLocationNode>(AddPlace);
        RemovePlaceCommand = new RelayCommand<FolderRuleLocation>(l => { if (l != null && Chosen.Remove(l)) RaiseChosen(); });
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && Chosen.Count > 0);
        RemoveRuleCommand = new RelayCommand(RemoveRule, () => HasRule && !IsBusy);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke());

        ApplyFilter();
    }

    /// <summary>Ask the window to close.</summary>
    public event Action? RequestClose;

    public string FolderName { get; }
    public string FolderPath { get; }

    public string Title => $"File “{FolderName}” to the Vault";

    /// <summary>Set when a parent folder's rule decides this folder today.</summary>
    public string? InheritedFrom { get; }
    public bool IsInherited => InheritedFrom != null;

    /// <summary>Whether this folder has a rule of its own.</summary>
    private bool _hasRule;
    public bool HasRule { get => _hasRule; private set { if (_hasRule == value) return; _hasRule = value; OnPropertyChanged(); } }

    /// <summary>The places offered, narrowed by <see cref="Filter"/>.</summary>
    public ObservableCollection<FilingLocationNode> Places { get; } = new();

    /// <summary>The places the rule files into.</summary>
    public ObservableCollection<FolderRuleLocation> Chosen { get; } = new();

    public int MaxPlaces => Math.Min(FolderFilingRule.MaxLocations, _session.MaxPlacementsPerMessage);

    public bool HasNoPlaces => _allPlaces.Count == 0;

    private string _filter = string.Empty;
    public string Filter
    {
        get => _filter;
        set { if (_filter == value) return; _filter = value ?? string.Empty; OnPropertyChanged(); ApplyFilter(); }
    }

    private bool _includeSubfolders = true;
    public bool IncludeSubfolders
    {
        get => _includeSubfolders;
        set { if (_includeSubfolders == value) return; _includeSubfolders = value; OnPropertyChanged(); }
    }

    /// <summary>A rule files without a person, so it may file at most as Internal.</summary>
    public IReadOnlyList<RecordSensitivity> SensitivityOptions { get; } = new[] { RecordSensitivity.Public, RecordSensitivity.Internal };

    private RecordSensitivity _sensitivity = RecordSensitivity.Internal;
    public RecordSensitivity Sensitivity
    {
        get => _sensitivity;
        set { if (_sensitivity == value || value > RecordSensitivity.Internal) return; _sensitivity = value; OnPropertyChanged(); }
    }

    private string? _error;
    public string? Error
    {
        get => _error;
        private set { if (_error == value) return; _error = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_error);

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_isBusy == value) return;
            _isBusy = value;
            OnPropertyChanged();
            ((AsyncRelayCommand)SaveCommand).NotifyCanExecuteChanged();
            ((RelayCommand)RemoveRuleCommand).NotifyCanExecuteChanged();
        }
    }

    public ICommand AddPlaceCommand { get; }
    public ICommand RemovePlaceCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand RemoveRuleCommand { get; }
    public ICommand CancelCommand { get; }

    private static Guid? FolderIdOf(FilingLocationNode node) => node.Kind == "Folder" ? node.Id : null;

    private void ApplyFilter()
    {
        var q = _filter.Trim();
        Places.Clear();
        foreach (var n in _allPlaces.Where(n => q.Length == 0 || n.Path.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
            Places.Add(n);
    }

    private void AddPlace(FilingLocationNode? node)
    {
        if (node?.WorkspaceId is not { } ws) return;
        var folderId = FolderIdOf(node);
        if (Chosen.Any(l => l.SameAs(ws, folderId))) return;
        if (Chosen.Count >= MaxPlaces)
        {
            Error = $"A folder can file into at most {MaxPlaces} places.";
            return;
        }
        Chosen.Add(new FolderRuleLocation { WorkspaceId = ws, FolderId = folderId, Path = node.Path });
        RaiseChosen();
    }

    private void RaiseChosen()
    {
        Error = null;
        ((AsyncRelayCommand)SaveCommand).NotifyCanExecuteChanged();
    }

    private async Task SaveAsync()
    {
        IsBusy = true;
        try
        {
            await _filing.SetFolderRuleAsync(_accountId, FolderPath, Chosen.ToList(), Sensitivity, IncludeSubfolders);
            HasRule = true;
            RequestClose?.Invoke();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // The service's own sentence says what to change.
            Error = ex.Message;
        }
        catch (Exception ex)
        {
            Error = Helper.UserFacingError.Explain(ex, "The folder rule could not be saved");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void RemoveRule()
    {
        // Records already filed stay where they are; only the automatic filing stops.
        if (_filing.ClearFolderRule(_accountId, FolderPath))
        {
            HasRule = false;
            RequestClose?.Invoke();
        }
        else Error = "This folder has no rule of its own to remove.";
    }
}
