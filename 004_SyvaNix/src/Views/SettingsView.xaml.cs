/*
 * Code-behind that relays between the settings controls and a SettingsViewModel taken from the
 * DataContext. It copies the password box text into the view model and re-raises the view model's
 * OnConfigurationSaved as this view's own event. Once the view is loaded, it also starts
 * connectivity auto-fill and subscription loading, and it sends button clicks to the view model's
 * async methods. Each handler does nothing when the DataContext is not a SettingsViewModel.
 */
namespace SyvaNix.Views
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using AlveNix.Core.ViewModels;

    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public event EventHandler? OnConfigurationSaved;
        public string EmailAddress = "jane.doe@mail.example";

        public SettingsView()
        {
            InitializeComponent();

            // PasswordBox.Password is not a dependency property and cannot be data-bound, so
            // changes are pushed into the view model by hand.
            PasswordBox.PasswordChanged += PasswordBox_PasswordChanged;

            // This runs only if the DataContext is already set when the view is built; a
            // DataContext assigned later is not subscribed here.
            if (this.DataContext is SettingsViewModel vm)
            {
                vm.OnConfigurationSaved += (sender, e) => 
                {
                    OnConfigurationSaved?.Invoke(this, EventArgs.Empty);
                };
            }

            this.Loaded += (_, _) =>
            {
                if (this.DataContext is SettingsViewModel vm)
                {
                    // Neither call is awaited, so the Loaded handler returns at once, and both run
                    // again every time Loaded fires.
                    vm.TryAutoFillConnectivityAsync();
                    vm.LoadSubscriptionAsync();
                }
            };
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is SettingsViewModel vm)
            {
                vm.Password = PasswordBox.Password;
            }
        }

        // The view model's actions are methods, not commands, so the buttons call them here.
        private async void ConnectAccount_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is SettingsViewModel vm) await vm.AddAccount();
        }

        private async void SignInWithMicrosoft_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is SettingsViewModel vm) await vm.AddOutlookAccount();
        }

        private async void ManageSubscription_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is SettingsViewModel vm) await vm.ManageSubscription();
        }
    }
}
