/*
 * Runs one interactive sign-in at a time and reports how it went. The command calls SignInAsync,
 * which sets IsBusy (and so disables the command) and asks the auth client to log in. On an error
 * result it shows a message. On success it stores the user's claims in the identity session, sets
 * LoginSucceeded and raises RequestClose. StatusMessage and ErrorMessage are bindable and change
 * along the way. The finally block clears the busy flag and, unless sign-in succeeded, the status
 * line too.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Telnotor.Identity.Client;
using AlveNix.Core.Helper;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Services;

namespace AlveNix.Core.ViewModels;

/// <summary>
/// Backs the sign-in window. Runs the browser OIDC code flow against Telnotor Identity
/// and reports the outcome.
/// </summary>
public sealed class LoginViewModel : ViewModelBase
{
    private readonly TelnotorAuthClient _auth;
    private readonly ILoggerService _logger;
    private readonly IdentitySession _identitySession;
    private readonly RelayCommand _signInCommand;
    private bool _isBusy;
    private string? _statusMessage;
    private string? _errorMessage;

    public LoginViewModel(
        TelnotorAuthClient auth,
        ILoggerService logger,
        IdentitySession identitySession)
    {
        _auth = auth;
        _logger = logger;
        _identitySession = identitySession;
        // The can-execute check reads IsBusy, so the sign-in button is disabled while a sign-in
        // runs.
        _signInCommand = new RelayCommand(async _ => await SignInAsync(), _ => !IsBusy);
    }

    public ICommand SignInCommand => _signInCommand;

    /// <summary>True once a sign-in has succeeded; the window reads this to proceed.</summary>
    public bool LoginSucceeded { get; private set; }

    /// <summary>Raised after sign-in succeeds.</summary>
    public event EventHandler? RequestClose;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_isBusy == value) return;
            _isBusy = value;
            OnPropertyChanged();
            // Without this the bound button would keep its old enabled state after IsBusy changes.
            _signInCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Short progress line shown while the browser is open.</summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            _statusMessage = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Error shown when sign-in failed; null while idle or signing in.</summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            _errorMessage = value;
            OnPropertyChanged();
        }
    }

    private async Task SignInAsync()
    {
        // Stops a second run that starts before the view has picked up the command's disabled
        // state.
        if (IsBusy) return;

        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = "Opening your browser to sign in...";

        try
        {
            _logger.LogInformation("[Auth] Login: starting interactive OIDC flow");
            var result = await _auth.LoginAsync();
            if (result.IsError)
            {
                _logger.LogWarning($"[Auth] Login failed: {result.Error} - {result.ErrorDescription}");
                // Prefers the server's description. When that is blank, it falls back to the bare
                // error code, shown after "Sign-in failed:".
                ErrorMessage = string.IsNullOrWhiteSpace(result.ErrorDescription) ? $"Sign-in failed: {result.Error}" : result.ErrorDescription;
                return;
            }

            var name = result.User?.Identity?.Name ?? "unknown user";
            _logger.LogInformation($"[Auth] Login succeeded for {name}");

            // Claims are copied only when the result carries a user; a successful result with no
            // user still closes the window.
            if (result.User != null)
                _identitySession.SetFromClaims(result.User.Claims);

            StatusMessage = "Signed in.";
            LoginSucceeded = true;
            // LoginSucceeded is set before the event is raised, so a handler that closes the
            // window already reads true.
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError("[Auth] Login: unexpected exception", ex);
            ErrorMessage = "Could not contact the Identity service. Check your network and try again.";
        }
        finally
        {
            IsBusy = false;
            // After success, "Signed in." stays visible. After a failure or an exception, the
            // progress line is cleared and only ErrorMessage remains.
            if (!LoginSucceeded) StatusMessage = null;
        }
    }
}
