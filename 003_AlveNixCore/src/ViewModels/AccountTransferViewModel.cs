using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Services;

namespace AlveNix.Core.ViewModels;

/// <summary>
/// Drives the "Add new phone" screen: generates the QR (Portal transfer, or
/// offline fallback), keeps the countdown + status live, and tears the
/// transfer down cleanly (Portal revoke) when the screen closes or refreshes.
/// </summary>
public class AccountTransferViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly AccountTransferService _transferService;
    private readonly IDispatcherService _dispatcher;
    private readonly System.Timers.Timer _tick = new(1000);
    private EmailAccount? _account;
    private string _qrText = string.Empty;
    private string? _portalCode;
    private string _statusText = string.Empty;
    private DateTimeOffset _expiresAt;
    private string _countdownText = string.Empty;
    private bool _isOffline;
    private bool _isExpired;
    private bool _isBusy;
    private bool _portalUnavailable;

    public AccountTransferViewModel(AccountTransferService transferService,
        IDispatcherService dispatcher)
    {
        _transferService = transferService;
        _dispatcher = dispatcher;
        // Timers.Timer fires on a pool thread, so the countdown goes through the dispatcher to
        // change bound properties.
        _tick.Elapsed += (_, _) => _dispatcher.Invoke(UpdateCountdown);

        RegenerateCommand = new AsyncRelayCommand(RegenerateAsync);
        UseOfflineCommand = new AsyncRelayCommand(UseOfflineAsync);
    }

    /// <summary>The QR payload text; empty once expired or not generated yet.</summary>
    public string QrText { get => _qrText; private set { _qrText = value; OnPropertyChanged(); } }

    /// <summary>e.g. "Expires in 4:12"; empty once the clock runs out.</summary>
    public string CountdownText { get => _countdownText; private set { _countdownText = value; OnPropertyChanged(); } }

    /// <summary>User guidance line under the QR (delivery / cancellation).</summary>
    public string StatusText { get => _statusText; private set { _statusText = value; OnPropertyChanged(); } }

    /// <summary>True once the QR clock has run out — no QR is shown.</summary>
    public bool IsExpired { get => _isExpired; private set { _isExpired = value; OnPropertyChanged(); } }

    /// <summary>True while the offline account QR is shown.</summary>
    public bool IsOffline { get => _isOffline; private set { _isOffline = value; OnPropertyChanged(); } }

    /// <summary>True while generating or revoking.</summary>
    public bool IsBusy { get => _isBusy; private set { _isBusy = value; OnPropertyChanged(); } }

    /// <summary>True when the Portal couldn't take the transfer.</summary>
    public bool PortalUnavailable { get => _portalUnavailable; private set { _portalUnavailable = value; OnPropertyChanged(); } }

    /// <summary>Regenerates the QR — new transfer, fresh clock.</summary>
    public ICommand RegenerateCommand { get; }

    /// <summary>Switches to the offline QR fallback.</summary>
    public ICommand UseOfflineCommand { get; }

    /// <summary>Generates the first QR (Portal when online) and starts the countdown clock.</summary>
    public async Task StartAsync(EmailAccount account)
    {
        _account = account;
        await RegenerateAsync();
        _tick.Start();
    }

    private async Task RegenerateAsync()
    {
        if (_account is null) return;
        IsBusy = true;
        try
        {
            // The previous Portal transfer is revoked before a new one is made, so only one code
            // is live at a time.
            await RevokeCurrentAsync();
            var created = await _transferService.CreatePortalTransferAsync(_account);
            if (created is null)
            {
                PortalUnavailable = true;
                QrText = string.Empty;
                StatusText = "The Portal can't take the transfer right now (offline, or not signed in). You can use an offline code instead: you scan the QR and then type a short code shown next to it.";
                // No QR and not expired: the countdown shows nothing and the offline fallback is
                // offered.
                IsExpired = false;
                return;
            }
            Apply(created, "Scan this with AlveNix on your phone: Settings → Add New → Scan from computer.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private Task UseOfflineAsync()
    {
        if (_account is null) return Task.CompletedTask;
        var created = _transferService.BuildOfflineQr(_account);
        // The Portal code on show is taken for revoking before Apply replaces it with the offline
        // QR's (none); the offline QR shows while the returned task revokes it.
        var revoke = RevokeCurrentAsync();
        Apply(created,
            $"Offline transfer. After scanning, type this code on the phone: {created.OfflineCode}   " +
            $"Don't share the QR and the code together. Both disappear in 2 minutes.");
        return revoke;
    }

    private void Apply(AccountTransferService.CreatedTransfer created, string status)
    {
        _portalCode = created.PortalCode;
        _expiresAt = created.ExpiresAt;
        IsOffline = created.IsOffline;
        // Keeps the unavailable flag only while showing an offline QR; a Portal QR clears it.
        PortalUnavailable = created.IsOffline && PortalUnavailable;
        QrText = created.QrText;
        StatusText = status;
        IsExpired = false;
        UpdateCountdown();
    }

    private void UpdateCountdown()
    {
        // With no QR nothing counts down, so an expired or failed state isn't overwritten each
        // tick.
        if (string.IsNullOrEmpty(QrText))
        {
            CountdownText = string.Empty;
            return;
        }
        var left = _expiresAt - DateTimeOffset.UtcNow;
        if (left <= TimeSpan.Zero)
        {
            QrText = string.Empty;
            IsExpired = true;
            CountdownText = string.Empty;
            StatusText = "The code expired. Generate a fresh one.";
            return;
        }
        // Minutes excludes hours; this assumes transfers expire within an hour.
        CountdownText = $"Expires in {left.Minutes:0}:{left.Seconds:00}";
    }

    private async Task RevokeCurrentAsync()
    {
        var code = _portalCode;
        // Cleared before the await so a concurrent regenerate or stop doesn't revoke the same code
        // twice.
        _portalCode = null;
        if (code is not null)
            await _transferService.RevokeAsync(code);
    }

    /// <summary>Stops the clock and revokes an unconsumed Portal transfer (close / refresh).</summary>
    public async Task StopAsync()
    {
        _tick.Stop();
        QrText = string.Empty;
        await RevokeCurrentAsync();
    }

    public void Dispose() => _tick.Dispose();

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
