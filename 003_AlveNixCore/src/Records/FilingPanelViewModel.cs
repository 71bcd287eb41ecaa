using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Services;
using AlveNix.Core.ViewModels;

namespace AlveNix.Core.Records;

/// <summary>
/// The Records rail beside the reading pane.
///
/// It follows the message the reading pane shows and lists where its conversation already lives in
/// the Vault. Asking to file a message (the File command, the row menu, ⌘⇧F) opens the rail with a
/// proposed destination at the top of the nudges — from the recommendation engine, the places the
/// conversation was filed before, or the Vault location the user has open — and "File" queues it
/// with <see cref="FilingService"/>; "Not a record" records the dismissal. Inbox nudges from the
/// filing service are listed below it and work the same way.
///
/// Nothing is filed without the user's click, and the session's own checks (Records enabled, the
/// filing group, the destination) decide whether it may be.
/// </summary>
public class FilingPanelViewModel : ViewModelBase
{
    private readonly RecordsSession _session;
    private readonly RecommendationEngine _engine;
    private readonly FilingService _filing;
    private readonly ReadingPaneViewModel _readingPane;
    private readonly IDispatcherService _dispatcher;
    private readonly IDialogService _dialog;
    private readonly ILoggerService _logger;
    private readonly ConversationGrouper _grouper;
    private readonly IdentitySession _identity;
    private readonly VaultBrowserViewModel _vault;
    private readonly IDataStore _store;

    public FilingPanelViewModel(
        RecordsSession recordsSession,
        RecommendationEngine recommendationEngine,
        FilingService filingService,
        ReadingPaneViewModel readingPane,
        IDispatcherService dispatcher,
        IDialogService dialog,
        ILoggerService logger,
        ConversationGrouper conversationGrouper,
        IdentitySession identitySession,
        ILinkService linkService,
        IFileService fileService,
        VaultBrowserViewModel vaultBrowser,
        IDataStore dataStore)
    {
        _session = recordsSession;
        _engine = recommendationEngine;
        _filing = filingService;
        _readingPane = readingPane;
        _dispatcher = dispatcher;
        _dialog = dialog;
        _logger = logger;
        _grouper = conversationGrouper;
        _identity = identitySession;
        _vault = vaultBrowser;
        _store = dataStore;

        OpenNudgeCommand = new AsyncRelayCommand<FilingService.Nudge>(FileNudgeAsync);
        DismissNudgeCommand = new AsyncRelayCommand<FilingService.Nudge>(DismissNudgeAsync);
        TogglePanelCommand = new RelayCommand(() => IsPanelOpen = !IsPanelOpen);
        RetryFilingCommand = new AsyncRelayCommand(() => _email is { } e ? _filing.RetryAllAsync(e.Id) : Task.CompletedTask);
        CancelFilingCommand = new AsyncRelayCommand(() => _email is { } e ? _filing.CancelAllAsync(e.Id) : Task.CompletedTask);
        CreateWorkspaceCommand = new AsyncRelayCommand(CreateWorkspaceAsync);

        // Events may come from worker threads; everything the view reads changes on the UI thread.
        _session.Changed += () => _dispatcher.Invoke(() => { OnPropertyChanged(nameof(IsVisible)); OnPropertyChanged(nameof(Collections)); });
        _filing.NudgesChanged += _ => _dispatcher.Invoke(RebuildNudges);
        _filing.FilingStateChanged += id => { if (id == _email?.Id) _dispatcher.Invoke(() => ReloadEmailAsync(id).SafeFireAndForget(_logger, nameof(ReloadEmailAsync))); };
        _readingPane.PropertyChanged += OnReadingPaneChanged;

        RebuildNudges();
    }

    // ---- what the rail shows -------------------------------------------------------------------

    /// <summary>Whether the rail is shown at all: Records is on (or offered) for this sign-in.</summary>
    public bool IsVisible => _session.IsVisible;

    /// <summary>Open (wide) or collapsed to its edge.</summary>
    private bool _isPanelOpen;
    public bool IsPanelOpen
    {
        get => _isPanelOpen;
        set { if (_isPanelOpen == value) return; _isPanelOpen = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Set when the message was opened from a Vault record and is being moved: the next filing
    /// carries this record's id so the old place is removed once the new one holds it, and its
    /// document type and sensitivity.
    /// </summary>
    private VaultRecordDto? _moveFromRecord;
    public VaultRecordDto? MoveFromRecord
    {
        get => _moveFromRecord;
        set { if (_moveFromRecord == value) return; _moveFromRecord = value; OnPropertyChanged(); }
    }

    /// <summary>Where the shown message's conversation is already filed.</summary>
    public ObservableCollection<FilingSuggestionViewModel> FilingSuggestions { get; } = new();

    /// <summary>The proposed filing for the requested message first, then the inbox nudges.</summary>
    public ObservableCollection<FilingService.Nudge> Nudges { get; } = new();

    /// <summary>"File": queue the message to the nudge's destination.</summary>
    public ICommand OpenNudgeCommand { get; }

    /// <summary>"Not a record": drop the nudge and remember the answer.</summary>
    public ICommand DismissNudgeCommand { get; }

    public ICommand TogglePanelCommand { get; }

    /// <summary>The message the rail follows; its filing chip ("Couldn't file to …") shows here.</summary>
    public EmailMessage? Email => _email;

    /// <summary>A filing of the shown message failed or waits to retry: Retry and Cancel are offered.</summary>
    public bool IsFilingStuck => _email is { IsFiled: false, FilingStatus: "Failed" or "Retry" };

    /// <summary>Why the shown message's filing failed, as the chip says it.</summary>
    public string? FilingError => _email?.FilingError;

    /// <summary>"Retry" / "Cancel" on the chip: every unfinished filing of the shown message.</summary>
    public ICommand RetryFilingCommand { get; }
    public ICommand CancelFilingCommand { get; }

    /// <summary>"New workspace…": the collection and name of a workspace to create and file the shown message into.</summary>
    public IReadOnlyList<CollectionDto> Collections => _session.MasterData?.Collections ?? new List<CollectionDto>();
    public CollectionDto? NewWorkspaceCollection { get; set; }
    private string _newWorkspaceName = string.Empty;
    public string NewWorkspaceName
    {
        get => _newWorkspaceName;
        set { if (_newWorkspaceName == value) return; _newWorkspaceName = value; OnPropertyChanged(); }
    }
    public ICommand CreateWorkspaceCommand { get; }

    // ---- following the reading pane ------------------------------------------------------------

    private EmailMessage? _email;

    /// <summary>The proposal made by the last file request; null when none is waiting.</summary>
    private FilingService.Nudge? _requested;

    private CancellationTokenSource? _work;

    private void OnReadingPaneChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ReadingPaneViewModel.DisplayedEmail))
            _dispatcher.Invoke(SyncWithReadingPane);
    }

    /// <summary>Takes up the message the reading pane shows now.</summary>
    public void SyncWithReadingPane()
    {
        var shown = _readingPane.DisplayedEmail;
        if (ReferenceEquals(shown, _email)) return;
        _email = shown;
        OnPropertyChanged(nameof(Email));
        OnPropertyChanged(nameof(IsFilingStuck));
        OnPropertyChanged(nameof(FilingError));

        // A proposal belongs to the message it was made for.
        if (_requested != null && _requested.Email.Id != shown?.Id)
        {
            _requested = null;
            RebuildNudges();
        }
        RefreshSuggestionsAsync(shown).SafeFireAndForget(_logger, nameof(RefreshSuggestionsAsync));
    }

    private async Task ReloadEmailAsync(string emailId)
    {
        var fresh = await _store.GetEmailByIdAsync(emailId) ?? _filing.OffDeviceCopy(emailId);
        if (fresh == null || _email?.Id != emailId) return;
        // The worker wrote its own copy; the shown message takes its state so the chip follows.
        _email.CopyFilingStateFrom(fresh);
        OnPropertyChanged(nameof(IsFilingStuck));
        OnPropertyChanged(nameof(FilingError));
        await RefreshSuggestionsAsync(fresh);
    }

    private async Task RefreshSuggestionsAsync(EmailMessage? email)
    {
        _work?.Cancel();
        var cts = _work = new CancellationTokenSource();
        FilingSuggestions.Clear();
        if (email == null || !_session.IsEnabled) return;

        var found = new List<FilingSuggestionViewModel>();
        try
        {
            // Places held on this computer: every filed message of the same conversation.
            var conversation = await _grouper.GatherAsync(email, cts.Token);
            foreach (var c in conversation)
                foreach (var p in c.Email.GetPlacements())
                    found.Add(Suggestion(c.Email.Subject, c.Email.ReceivedDate, p.WorkspaceId, p.FolderId, p.Path, p.FromServer));

            // Places the Portal knows for the thread, including copies colleagues filed.
            var placements = await _filing.ThreadPlacementsAsync(new[] { email }, cts.Token);
            if (placements.TryGetValue(email.Id, out var hits))
                foreach (var p in hits)
                    found.Add(Suggestion(email.Subject, p.FiledAt?.LocalDateTime ?? email.ReceivedDate, p.WorkspaceId, p.FolderId, p.Path,
                        theirs: p.FiledByUserId != null && p.FiledByUserId != _session.UserId));
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            _logger.LogWarning($"[Records] filing suggestions unavailable ({ex.GetType().Name})");
        }
        if (cts.IsCancellationRequested) return;

        await _dispatcher.InvokeAsync(() =>
        {
            FilingSuggestions.Clear();
            // One row per destination: the earliest message filed there.
            foreach (var s in found.GroupBy(s => s.Destination).Select(g => g.OrderBy(s => s.ReceivedAt).First())
                                   .OrderBy(s => s.ReceivedAt))
                FilingSuggestions.Add(s);
        });
    }

    private FilingSuggestionViewModel Suggestion(string subject, DateTime receivedAt, Guid workspaceId, Guid? folderId, string? path, bool theirs) => new()
    {
        Subject = subject,
        ReceivedAt = receivedAt,
        Destination = string.IsNullOrWhiteSpace(path) ? _session.DestinationLabel(workspaceId, folderId) ?? string.Empty : path,
        IsTheirsCopy = theirs,
    };

    // ---- file requests -------------------------------------------------------------------------

    /// <summary>
    /// Opens the rail for <paramref name="email"/> with a proposed destination, ready for "File".
    /// Says why when Records cannot file it.
    /// </summary>
    public void RequestFile(EmailMessage email)
        => RequestFileAsync(email).SafeFireAndForget(_logger, nameof(RequestFile));

    private async Task RequestFileAsync(EmailMessage email)
    {
        if (!_session.IsEnabled)
        {
            _dialog.ShowMessage("File to Vault", _session.IsUpsell
                ? "Records isn't part of your company's TelnoTor plan yet. Ask your admin about the Vault."
                : "Records isn't available for this sign-in.");
            return;
        }
        if (!_session.CanFile)
        {
            _dialog.ShowMessage("File to Vault", "You aren't in a filing group. Ask your admin to add you in the Portal.");
            return;
        }

        await _dispatcher.InvokeAsync(() => IsPanelOpen = true);

        var recommendation = await ProposeAsync(email);
        if (recommendation is not { WorkspaceId: not null })
        {
            _dialog.ShowMessage("File to Vault",
                "There is no suggestion for this message yet. Open the place it belongs in the Vault, then choose File to Vault again.");
            return;
        }

        var nudge = new FilingService.Nudge
        {
            Email = email,
            Recommendation = recommendation,
            Destination = _session.DestinationLabel(recommendation.WorkspaceId, recommendation.FolderId) ?? string.Empty,
        };
        await _dispatcher.InvokeAsync(() =>
        {
            _requested = nudge;
            RebuildNudges();
        });
    }

    /// <summary>
    /// Where the message should go: the recommendation engine (rules and memory, then the AI when
    /// the plan allows), else where its thread was filed, else the Vault location the user has open.
    /// A move goes only to the open location: the others name the place the record already is.
    /// </summary>
    private async Task<FilingRecommendation?> ProposeAsync(EmailMessage email)
    {
        if (MoveFromRecord != null) return OpenLocation();
        try
        {
            using var cts = new CancellationTokenSource(RecommendationEngine.AiBudget + TimeSpan.FromSeconds(4));
            var local = await _engine.RecommendLocalAsync(email, cts.Token);
            if (local is { WorkspaceId: { } ws } && _session.CanFileTo(ws, local.FolderId)) return local;

            if (local != null && _identity.IsAiEnabled)
            {
                var ai = await _engine.RecommendWithAiAsync(email, local, cts.Token);
                if (ai is { WorkspaceId: { } aiWs } && _session.CanFileTo(aiWs, ai.FolderId)) return ai;
            }

            var placements = await _filing.ThreadPlacementsAsync(new[] { email }, cts.Token);
            if (placements.TryGetValue(email.Id, out var hits))
            {
                var plan = ThreadFollow.Plan(hits, _session.CanFileTo,
                    email.GetPlacements().Select(p => (p.WorkspaceId, p.FolderId)), _session.MaxPlacementsPerMessage);
                var target = plan.Auto.Concat(plan.NeedsHuman).FirstOrDefault();
                if (target != null)
                    return new FilingRecommendation
                    {
                        Source = RecommendationSource.Memory,
                        Confidence = RecommendationConfidence.High,
                        WorkspaceId = target.WorkspaceId,
                        FolderId = target.FolderId,
                        Reason = "Earlier message in this conversation was filed here.",
                    };
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("[Records] recommendation took too long");
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[Records] recommendation failed ({ex.GetType().Name})");
        }
        return OpenLocation();
    }

    private FilingRecommendation? OpenLocation()
    {
        // The Vault location the user has open is an explicit choice of theirs: the Vault page's,
        // else this panel's own browser's.
        var open = DependencyInjection.ServiceLocator.GetOptional<VaultGridViewModel>()?.Location ?? _vault.Location;
        if (open is { CanFile: true, WorkspaceId: { } vaultWs } location
            && _session.CanFileTo(vaultWs, location.Kind == "Folder" ? location.Id : null))
            return new FilingRecommendation
            {
                Source = RecommendationSource.Memory,
                Confidence = RecommendationConfidence.Low,
                WorkspaceId = vaultWs,
                FolderId = location.Kind == "Folder" ? location.Id : null,
                Reason = "The Vault location you have open.",
            };
        return null;
    }

    /// <summary>Messages queued from this rail; the service drops them from its nudges on its next pass.</summary>
    private readonly HashSet<string> _queued = new();

    private void RebuildNudges()
    {
        Nudges.Clear();
        if (_requested != null) Nudges.Add(_requested);
        foreach (var n in _filing.Nudges)
            if ((_requested == null || n.Email.Id != _requested.Email.Id) && !_queued.Contains(n.Email.Id))
                Nudges.Add(n);
    }

    private async Task FileNudgeAsync(FilingService.Nudge? nudge)
    {
        if (nudge?.Recommendation.WorkspaceId is not { } workspaceId) return;
        var rec = nudge.Recommendation;
        if (!_session.CanFileTo(workspaceId, rec.FolderId))
        {
            _dialog.ShowError("File to Vault", "You can't file into " + nudge.Destination + " any more.");
            return;
        }

        try
        {
            var moveFrom = ReferenceEquals(nudge, _requested) ? MoveFromRecord : null;
            // A move keeps the record's sensitivity. Confidential mail stays confidential; otherwise
            // the document type's own rating, or Internal.
            var sensitivity = moveFrom?.Sensitivity ?? (nudge.Email.IsConfidential ? RecordSensitivity.Confidential
                : _session.DocumentType(rec.DocumentTypeId)?.DefaultSensitivity ?? RecordSensitivity.Internal);

            await _filing.EnqueueAsync(nudge.Email, new FilingChoice
            {
                WorkspaceId = workspaceId,
                FolderId = rec.FolderId,
                DocumentTypeId = moveFrom?.DocumentTypeId ?? rec.DocumentTypeId,
                Sensitivity = sensitivity,
            }, rec, moveFromRecordId: moveFrom?.Id.ToString());

            if (moveFrom != null) MoveFromRecord = null;
            if (ReferenceEquals(nudge, _requested)) _requested = null;
            _queued.Add(nudge.Email.Id);
            // A filed inbox nudge is done with; the service recomputes the rest on its next pass.
            RebuildNudges();
            Nudges.Remove(nudge);
        }
        catch (Exception ex)
        {
            _logger.LogError("[Records] queueing the filing failed", ex);
            _dialog.ShowError("File to Vault", Helper.UserFacingError.Explain(ex, "The message could not be queued for filing"));
        }
    }

    /// <summary>
    /// Creates the workspace in the chosen collection, with the sender's address so later mail from
    /// them is recommended there, and queues the shown message into it. A name already in use offers
    /// the existing workspace instead.
    /// </summary>
    private async Task CreateWorkspaceAsync()
    {
        if (_email is not { } email || NewWorkspaceCollection is not { } collection || string.IsNullOrWhiteSpace(NewWorkspaceName)) return;
        var res = await _filing.CreateWorkspaceWhileFilingAsync(collection.Id, NewWorkspaceName.Trim(),
            RecommendationEngine.ExtractAddress(email.From) ?? string.Empty);
        if (res.Id is not { } workspaceId)
        {
            if (res.ExistingId is not { } existing)
            {
                if (res.Error != null) _dialog.ShowError("File to Vault", res.Error);
                return;
            }
            if (!await _dialog.AskQuestionAsync("File to Vault", (res.Error ?? $"\"{res.ExistingName}\" already exists.") + " File into it?")) return;
            workspaceId = existing;
        }
        NewWorkspaceName = string.Empty;

        // A proposal shown for this message was passed over for the new place.
        var shown = _requested?.Email.Id == email.Id ? _requested : null;
        try
        {
            await _filing.EnqueueAsync(email, new FilingChoice
            {
                WorkspaceId = workspaceId,
                DocumentTypeId = MoveFromRecord?.DocumentTypeId,
                Sensitivity = MoveFromRecord?.Sensitivity ?? (email.IsConfidential ? RecordSensitivity.Confidential : RecordSensitivity.Internal),
            }, shown?.Recommendation, moveFromRecordId: MoveFromRecord?.Id.ToString());
            MoveFromRecord = null;
            if (shown != null) _requested = null;
            _queued.Add(email.Id);
            RebuildNudges();
        }
        catch (Exception ex)
        {
            _logger.LogError("[Records] queueing the filing failed", ex);
            _dialog.ShowError("File to Vault", Helper.UserFacingError.Explain(ex, "The message could not be queued for filing"));
        }
    }

    private async Task DismissNudgeAsync(FilingService.Nudge? nudge)
    {
        if (nudge == null) return;
        if (ReferenceEquals(nudge, _requested)) _requested = null;
        try
        {
            await _filing.DismissNudgeAsync(nudge);
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[Records] dismissing the nudge failed ({ex.GetType().Name})");
        }
        RebuildNudges();
    }
}
