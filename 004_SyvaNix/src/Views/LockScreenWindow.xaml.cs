/*
 * Gates the app behind a master PIN in one of two modes, fixed at construction: creating a new PIN
 * when PinSecurityManager says one is required, or checking the stored one. The action button and
 * Enter in the PIN box both go through ProcessAction, which picks the handler by mode. Success
 * closes with DialogResult true, while Exit and the forgot-PIN path close with false.
 */
using System.Windows;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using SyvaNix.Security;
using SyvaNix.Services;
using Telnotor.Identity.Client.Wpf;
using System.Threading;

namespace SyvaNix.Views
{
    public partial class LockScreenWindow : Window
    {
        /// <summary>
        /// Set only by CheckPinStatus in the constructor, and it decides whether ProcessAction
        /// saves or verifies a PIN.
        /// </summary>
        private bool _isSettingNewPin = false;

        public LockScreenWindow()
        {
            InitializeComponent();
            CheckPinStatus();
            PinBox.Focus();
        }

        private void CheckPinStatus()
        {
            if (PinSecurityManager.RequiresNewPin())
            {
                _isSettingNewPin = true;
                TitleText.Text = "Set Master PIN";
                SubtitleText.Text = "Your PIN has expired or is not set. Please create a new Master PIN.";
                LockIcon.Kind = PackIconKind.LockPlus;
                ActionButton.Content = "Save PIN";
                PinBox.SetValue(HintAssist.HintProperty, "Enter New PIN");
                // The confirmation box is made visible only in set mode, where HandleSetNewPin
                // compares against it.
                ConfirmPinBox.Visibility = Visibility.Visible;
            }
            else
            {
                _isSettingNewPin = false;
            }
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            ProcessAction();
        }

        private void PinBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ProcessAction();
            }
        }

        private void ProcessAction()
        {
            // Hides the previous error so each attempt starts with no stale message.
            ErrorMessage.Visibility = Visibility.Collapsed;

            if (_isSettingNewPin)
            {
                HandleSetNewPin();
            }
            else
            {
                HandleVerifyPin();
            }
        }

        private void HandleSetNewPin()
        {
            if (string.IsNullOrWhiteSpace(PinBox.Password))
            {
                ShowError("PIN cannot be empty.");
                return;
            }

            if (PinBox.Password != ConfirmPinBox.Password)
            {
                ShowError("PINs do not match. Try again.");
                // On a mismatch only the confirmation is cleared, so the first entry stays for the
                // retry.
                ConfirmPinBox.Clear();
                return;
            }

            // Only empty or whitespace PINs are rejected before this save.
            PinSecurityManager.SaveNewPin(PinBox.Password);

            DialogResult = true;
            Close();
        }

        private void HandleVerifyPin()
        {
            if (PinSecurityManager.VerifyPin(PinBox.Password))
            {
                DialogResult = true;
                Close();
            }
            else
            {
                ShowError("Incorrect PIN. Please try again.");
                PinBox.Clear();
                PinBox.Focus();
            }
        }

        private void ShowError(string message)
        {
            ErrorMessage.Text = message;
            ErrorMessage.Visibility = Visibility.Visible;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ForgotPin_Click(object sender, RoutedEventArgs e)
        {
            // The reset path is offered only in verify mode.
            if (_isSettingNewPin)
            {
                ShowError("You are currently setting a new PIN.");
                return;
            }
            var result = MessageBox.Show(
                "If you forgot your PIN, you will be logged out of your email account to protect your data. You will need to log back in with your email password to set a new PIN. Continue?",
                "Forgot PIN?", 
                MessageBoxButton.YesNo, 
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                PinSecurityManager.ClearPin();
                // Clearing the tokens is best effort: any exception is swallowed, so the window
                // still closes even if the token store fails.
                try
                {
                    var msalTokenStore = new DpapiTokenStore(AlveNix.Core.AppData.AppBranding.LocalFolderName);
                    // Blocks the UI thread until the store is cleared, because this click handler
                    // is synchronous.
                    msalTokenStore.ClearAsync(CancellationToken.None).GetAwaiter().GetResult();
                }
                catch { }

                // This gives the same false result as Exit, so a caller cannot tell the two apart
                // by DialogResult alone.
                DialogResult = false; 
                Close();
            }
        }
    }
}
