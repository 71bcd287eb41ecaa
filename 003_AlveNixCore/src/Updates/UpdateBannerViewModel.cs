using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Interfaces;
using AlveNix.Core.ViewModels;

namespace AlveNix.Core.Updates;

/// <summary>
/// The line over the main window that says a newer build exists — or, when the running build is
/// below the feed's MinimumSupportedVersion, that updating is required. "Update" downloads the
/// installer named by the signed manifest, checks its size and SHA-256, and hands it to the
/// operating system's installer; nothing is installed or restarted without the user.
/// </summary>
public class UpdateBannerViewModel : ViewModelBase
{
    private readonly UpdateCheckService _service;
    private readonly IUpdatePlatform _platform;
    private readonly IDispatcherService? _dispatcher;
    private readonly ILoggerService _logger;

    private UpdateOffer? _offer;
    private string? _dismissedVersion;
    private CancellationTokenSource? _download;
    private bool _started;
    private bool _isDownloading;
    private double _progress;
    private string _statusText = "";
    private bool _isError;

    public UpdateBannerViewModel(UpdateCheckService service, IUpdatePlatform platform, ILoggerService logger,
        IDispatcherService? dispatcher = null)
    {
        _service = service;
        _platform = platform;
        _logger = logger;
        _dispatcher = dispatcher;

        UpdateCommand = new AsyncRelayCommand(UpdateAsync, () => _offer != null && !_isDownloading);
        CancelCommand = new RelayCommand(() => _download?.Cancel(), () => _isDownloading);
        // A required update can't be put aside.
        DismissCommand = new RelayCommand(Dismiss, () => CanDismiss);
        CheckNowCommand = new AsyncRelayCommand(() => CheckNowAsync(), () => !_isDownloading);
    }

    /// <summary>
    /// Starts the background check (first look shortly after start, then periodically). Does
    /// nothing on a platform with no installer target or when no feed is configured. Idempotent.
    /// </summary>
    public void Start()
    {
        if (_started) return;
        _started = true;

        _service.OfferChanged += OnOfferChanged;
        if (!_service.IsSupported || string.IsNullOrEmpty(_service.Options.ManifestUrl))
        {
            _logger.LogInformation("[Update] no update check: " +
                (_service.IsSupported ? "no manifest URL configured" : "platform not supported"));
            return;
        }
        _service.Start();
        // An offer found before Start (a manual check) shows at once.
        Recompute();
    }

    /// <summary>Looks at the feed now; the banner follows the answer.</summary>
    public async Task<UpdateOffer?> CheckNowAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_service.Options.ManifestUrl)) return null;
        var offer = await _service.CheckNowAsync(ct).ConfigureAwait(false);
        OnUi(Recompute);
        return offer;
    }

    // ---- what the view binds -------------------------------------------

    public bool IsVisible => _offer != null && (_offer.IsRequired || _offer.Release.Version != _dismissedVersion);

    /// <summary>The running build is below the feed's minimum supported version.</summary>
    public bool IsRequired => _offer?.IsRequired == true;

    public bool CanDismiss => _offer != null && !_offer.IsRequired && !_isDownloading;

    /// <summary>The version on offer, e.g. "1.4.0".</summary>
    public string Version => _offer?.Release.Version ?? "";

    public string CurrentVersion => _offer?.CurrentVersion ?? _platform.CurrentVersion;

    public string Title => _offer is null ? ""
        : _offer.IsRequired ? "Update required" : "Update available";

    public string Text => _offer is null ? ""
        : _offer.IsRequired
            ? $"This version of {ThisProduct.DisplayName} ({_offer.CurrentVersion}) is no longer supported. " +
              $"Update to {_offer.Release.Version} to keep using it."
            : $"{ThisProduct.DisplayName} {_offer.Release.Version} is available. You have {_offer.CurrentVersion}.";

    public string UpdateLabel => _isDownloading ? "Downloading…" : "Update";

    public bool IsDownloading
    {
        get => _isDownloading;
        private set
        {
            if (_isDownloading == value) return;
            _isDownloading = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(UpdateLabel));
            OnPropertyChanged(nameof(CanDismiss));
            RefreshCommands();
        }
    }

    /// <summary>0–100 while downloading.</summary>
    public double Progress
    {
        get => _progress;
        private set { _progress = value; OnPropertyChanged(); }
    }

    /// <summary>The outcome of the last update attempt, ready to show.</summary>
    public string StatusText
    {
        get => _statusText;
        private set { _statusText = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasStatus)); }
    }

    public bool HasStatus => !string.IsNullOrEmpty(_statusText);

    public bool IsError
    {
        get => _isError;
        private set { _isError = value; OnPropertyChanged(); }
    }

    public ICommand UpdateCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand DismissCommand { get; }
    public ICommand CheckNowCommand { get; }

    // ---- actions ---------------------------------------------------------

    /// <summary>
    /// Downloads and verifies the offered installer, then opens it with the system's installer.
    /// A file that does not match the signed size and SHA-256 is deleted and never opened.
    /// </summary>
    public async Task UpdateAsync()
    {
        var offer = _offer;
        if (offer is null || _isDownloading) return;

        using var cts = new CancellationTokenSource();
        _download = cts;
        IsDownloading = true;
        IsError = false;
        StatusText = "";
        Progress = 0;
        try
        {
            var progress = new Progress<double>(p => OnUi(() => Progress = Math.Round(p * 100)));
            var result = await _service.DownloadAsync(offer.Release, progress, cts.Token);
            switch (result.Outcome)
            {
                case DownloadOutcome.Verified when result.FilePath != null:
                    Progress = 100;
                    _logger.LogInformation($"[Update] {offer.Release.Version} downloaded and verified");
                    StatusText = await _platform.OpenInstallerAsync(result.FilePath);
                    break;
                case DownloadOutcome.Mismatched:
                    _logger.LogWarning($"[Update] {offer.Release.Version} refused: {result.Detail}");
                    IsError = true;
                    StatusText = "The download did not match the signed release and was deleted. Please try again later.";
                    break;
                case DownloadOutcome.Canceled:
                    StatusText = "";
                    break;
                default:
                    _logger.LogWarning($"[Update] {offer.Release.Version} download failed: {result.Detail}");
                    IsError = true;
                    StatusText = "The update could not be downloaded. Check the connection and try again.";
                    break;
            }
        }
        catch (Exception ex)
        {
            // The platform's installer hand-off is the only step here that may throw.
            _logger.LogError("[Update] opening the installer failed", ex);
            IsError = true;
            StatusText = "The installer could not be opened.";
        }
        finally
        {
            _download = null;
            IsDownloading = false;
        }
    }

    private void Dismiss()
    {
        if (_offer is null || _offer.IsRequired) return;
        // Only this version is put aside; a newer one shows the banner again.
        _dismissedVersion = _offer.Release.Version;
        RaiseAll();
    }

    private void OnOfferChanged() => OnUi(Recompute);

    private void Recompute()
    {
        _offer = _service.CurrentOffer;
        RaiseAll();
    }

    private void RaiseAll()
    {
        foreach (var p in new[] { nameof(IsVisible), nameof(IsRequired), nameof(CanDismiss), nameof(Version),
                                  nameof(CurrentVersion), nameof(Title), nameof(Text) })
            OnPropertyChanged(p);
        RefreshCommands();
    }

    private void RefreshCommands()
    {
        ((AsyncRelayCommand)UpdateCommand).NotifyCanExecuteChanged();
        ((RelayCommand)CancelCommand).NotifyCanExecuteChanged();
        ((RelayCommand)DismissCommand).NotifyCanExecuteChanged();
        ((AsyncRelayCommand)CheckNowCommand).NotifyCanExecuteChanged();
    }

    /// <summary>The service raises its event on a background thread; the view is touched on the UI thread.</summary>
    private void OnUi(Action action)
    {
        if (_dispatcher is null) action();
        else _dispatcher.Invoke(action);
    }
}
