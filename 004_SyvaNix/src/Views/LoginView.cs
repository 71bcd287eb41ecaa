using System.Windows;
using AlveNix.Core.ViewModels;

namespace SyvaNix.Views
{
    public partial class LoginView : Window
    {
        private readonly LoginViewModel _vm;

        public LoginView(LoginViewModel viewModel)
        {
            // 1. MUST BE FIRST: This creates the XAML elements (VersionText, etc.)
            InitializeComponent();

            // 2. GET VERSION FROM CLEAN CENTRAL SERVICE
            VersionText.Text = Services.AppVersion.DisplayLabel;
            VersionText.ToolTip = Services.AppVersion.Full;

            _vm = viewModel;
            DataContext = _vm;

            // 3. LOGIN SUCCESS LOGIC
            _vm.RequestClose += delegate (object? _, System.EventArgs _)
            {
                // Invoke runs the close on the UI thread whichever thread raises RequestClose.
                this.Dispatcher.Invoke(() =>
                {
                    // Setting DialogResult throws unless the window was opened with ShowDialog.
                    this.DialogResult = _vm.LoginSucceeded;
                    this.Close();
                });
            };

            // 4. RESTORE WINDOW IF ERROR OCCURS
            _vm.PropertyChanged += (s, e) =>
            {
                // Only IsBusy changes are handled; a new ErrorMessage alone does not restore the
                // window.
                if (e.PropertyName == nameof(LoginViewModel.IsBusy))
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        if (_vm.IsBusy)
                        {
                            // Minimize while busy
                            this.Topmost = false;
                            // Topmost is cleared before minimizing and is not set back on restore.
                            this.WindowState = System.Windows.WindowState.Minimized;
                        }
                        else if (!string.IsNullOrEmpty(_vm.ErrorMessage))
                        {
                            // Restore if login fails so user can see the error
                            this.WindowState = System.Windows.WindowState.Normal;
                            // On success the window stays minimized until RequestClose closes it.
                            this.Activate();
                        }
                    });
                }
            };
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        { 
            this.DialogResult = false; 
            this.Close();
        }
    }
}
