using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Telnotor.Identity.Client;
using AlveNix.Core.Helper;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Services;

namespace AlveNix.Core.ViewModels
{
    /// <summary>
    /// View model for the "sign in again" banner shown once the token lifecycle has run out
    /// (<see cref="IdentitySession.SignInLost"/>). Signing in again re-authorises this install under
    /// the account the user was working with. A browser sign-in that turns out to be a different
    /// account than the one bound to this install is refused, so there is no way to switch accounts from here.
    /// </summary>
    public sealed class SignInAgainViewModel : ViewModelBase
    {
        /// <summary>The banner reassurance text — every token binding is gone; mail is not.</summary>
        public const string BannerText = "You've been signed out of Telnotor. Your mail stays readable — sign in again to send mail and use AI.";

        private readonly TelnotorAuthClient _auth;
        private readonly ITokenStore _tokenStore;
        private readonly IdentitySession _session;
        private readonly AccessRecheckService _accessRecheck;
        private readonly ILoggerService _logger;
        private readonly RelayCommand _signInCommand;

        private bool _isBusy;
        private string? _errorMessage;

        public SignInAgainViewModel(
            TelnotorAuthClient auth,
            ITokenStore tokenStore,
            IdentitySession session,
            AccessRecheckService accessRecheck,
            ILoggerService logger)
        {
            _auth = auth;
            _tokenStore = tokenStore;
            _session = session;
            _accessRecheck = accessRecheck;
            _logger = logger;
            // The command is disabled while busy. The IsBusy setter raises CanExecuteChanged so
            // the button re-enables afterwards.
            _signInCommand = new RelayCommand(async _ => await SignInAsync(), _ => !IsBusy);

            // Cleared once access has been restored on its own.
            _session.AccessChanged += () =>
            {
                // The error is kept while sign-in is still lost. It is cleared only once access is
                // back.
                if (!_session.SignInLost)
                {
                    ErrorMessage = null;
                }
            };
        }

        public ICommand SignInCommand => _signInCommand;

        /// <summary>True while the OIDC flow and the immediate access re-fetch are running.</summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ButtonText));
                _signInCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>The sign-in button's label — changes while the browser flow is in progress.</summary>
        public string ButtonText => IsBusy ? "Signing in…" : "Sign in again";

        /// <summary>Shown under the banner when a sign-in attempt fails; null while there is nothing to report.</summary>
        public string? ErrorMessage
        {
            get => _errorMessage;
            private set { _errorMessage = value; OnPropertyChanged(); }
        }

        private async Task SignInAsync()
        {
            // Guards against a second click arriving before CanExecuteChanged has disabled the
            // button.
            if (IsBusy) return;
            IsBusy = true;
            ErrorMessage = null;
            try
            {
                // Read before the browser flow, so the check below compares against the account
                // bound to this install.
                var expectedUser = _session.UserId;
                _logger.LogInformation("[Auth] Sign in again: starting interactive OIDC flow");
                var loginResult = await _auth.LoginAsync();

                if (loginResult.IsError)
                {
                    _logger.LogWarning($"[Auth] Sign in again failed: {loginResult.Error}");
                    ErrorMessage = "Sign-in didn't finish. Try again.";
                    return;
                }

                // A missing User gives an empty list. The subject lookup then finds nothing, and
                // the check below refuses the sign-in.
                var claims = (loginResult.User?.Claims ?? Enumerable.Empty<System.Security.Claims.Claim>()).ToList();
                // Accepts either the raw "sub" claim or its mapped name-identifier form, depending
                // on how claims were mapped.
                var finishedUser = claims.FirstOrDefault(
                    c => c.Type == "sub" || c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");

                // With no bound user, any account is accepted. Otherwise the subject must parse as
                // a Guid equal to it.
                if (expectedUser != null && (!Guid.TryParse(finishedUser?.Value, out var actual) || actual != expectedUser.Value))
                {
                    _logger.LogWarning("[Auth] Sign in again: a different account signed in — tokens dropped");
                    // Drops the other account's tokens so they never stay stored for this install.
                    await _tokenStore.ClearAsync();
                    ErrorMessage = "That was a different account. Sign in as " + (_session.Email ?? "the account shown in this window") + ".";
                    return;
                }

                // The session is updated only after the account check has passed.
                _session.SetFromClaims(claims);

                // Re-fetch access now so this window can tell whether mail and AI are back.
                await _accessRecheck.RecheckNowAsync();
                // The sign-in worked, but the re-fetch has not restored access yet.
                if (_session.SignInLost)
                {
                    ErrorMessage = "Signed in, but Telnotor couldn't confirm your access yet. Try again in a minute.";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("[Auth] Sign in again: unexpected exception", ex);
                // Also catches failures from the token store and the access re-fetch. finally
                // always clears IsBusy.
                ErrorMessage = "Could not contact the Identity service. Check your network and try again.";
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
