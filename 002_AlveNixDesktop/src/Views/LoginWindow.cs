/*
 * A sign-in window that mirrors a LoginViewModel. Its button runs SignInCommand, and every
 * property change is posted to the UI thread to refresh the progress bar, status text, error box
 * and button state. ShowAsync returns a task completed with vm.LoginSucceeded either when the view
 * model raises RequestClose or when the user closes the window. TrySetResult makes whichever comes
 * second a no-op. Closing the window also removes its PropertyChanged subscription.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using AlveNix.Core.ViewModels;

namespace AlveNix.Desktop.Views;

public sealed class LoginWindow : Window
{
    private readonly LoginViewModel _vm;
    private readonly TextBlock _status;
    private readonly Border _error;
    private readonly TextBlock _errorText;
    private readonly ProgressBar _progress;
    private readonly Button _signIn;

    private LoginWindow(LoginViewModel vm)
    {
        _vm = vm;
        Title = "Sign in to AlveNix";
        Width = 420;
        Height = 540;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _status = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Foreground = Brand.Muted, FontSize = 13 };

        _errorText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brand.Error, FontSize = 12 };
        _error = new Border
        {
            Background = Brand.ErrorBack,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8),
            Child = _errorText,
            IsVisible = false
        };

        _progress = new ProgressBar { IsIndeterminate = true, Height = 4, IsVisible = false };

        _signIn = Brand.Accent("Sign in with browser");
        // Checks CanExecute before running the command. Refresh also disables the button while the
        // view model is busy.
        _signIn.Click += (_, _) => { if (_vm.SignInCommand.CanExecute(null)) _vm.SignInCommand.Execute(null); };

        var brand = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 4, Margin = new Thickness(0, 8, 0, 24) };
        brand.Children.Add(new MaterialIcon { Kind = MaterialIconKind.ShieldLockOutline, Width = 56, Height = 56, Foreground = Brand.Primary });
        brand.Children.Add(new TextBlock { Text = "AlveNix", FontSize = 22, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) });
        brand.Children.Add(new TextBlock { Text = "Secure sign-in", FontSize = 13, Foreground = Brand.Muted, HorizontalAlignment = HorizontalAlignment.Center });

        // Five rows hold brand, blurb, status, button and footer. The status row takes all
        // leftover height, and the brand panel sits in row 0 by default.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
            Margin = new Thickness(36)
        };

        grid.Children.Add(brand);

        var blurb = new TextBlock
        {
            Text = "You'll be redirected to your secure browser to sign in to your organisation account. "
                 + "After signing in, you can close the browser tab and return here.",
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            FontSize = 13,
            Foreground = Brand.Muted,
            Margin = new Thickness(0, 0, 0, 16)
        };
        Grid.SetRow(blurb, 1);
        grid.Children.Add(blurb);

        var statusPanel = new StackPanel { Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        statusPanel.Children.Add(_progress);
        statusPanel.Children.Add(_status);
        statusPanel.Children.Add(_error);
        Grid.SetRow(statusPanel, 2);
        grid.Children.Add(statusPanel);

        _signIn.Margin = new Thickness(0, 16, 0, 8);
        Grid.SetRow(_signIn, 3);
        grid.Children.Add(_signIn);

        var footer = new StackPanel { Spacing = 6 };
        footer.Children.Add(new TextBlock
        {
            Text = "Protected by OpenID Connect (PKCE).\nYour password is never seen by this application.",
            FontSize = 11,
            Foreground = Brand.Muted,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        footer.Children.Add(new TextBlock { Text = SyvaNix.Services.AppVersion.DisplayLabel, FontSize = 10, Foreground = Brand.Muted, HorizontalAlignment = HorizontalAlignment.Center });
        Grid.SetRow(footer, 4);
        grid.Children.Add(footer);

        Content = grid;

        // Removed again in the Closed handler set up in ShowAsync.
        vm.PropertyChanged += OnVmChanged;

        // The first refresh shows whatever state the view model already holds before any change
        // event arrives.
        Refresh();
    }

    private void Refresh()
    {
        _progress.IsVisible = _vm.IsBusy;
        _signIn.IsEnabled = !_vm.IsBusy;
        _status.Text = _vm.StatusMessage;
        _status.IsVisible = !string.IsNullOrEmpty(_vm.StatusMessage);

        _errorText.Text = _vm.ErrorMessage;
        _error.IsVisible = !string.IsNullOrEmpty(_vm.ErrorMessage);

        // Once an attempt has finished with an error, the window is brought to the front so the
        // message is seen.
        if (!_vm.IsBusy && !string.IsNullOrEmpty(_vm.ErrorMessage))
        {
            Activate();
        }
    }

    public static Task<bool> ShowAsync(LoginViewModel vm)
    {
        var done = new System.Threading.Tasks.TaskCompletionSource<bool>();

        var window = new LoginWindow(vm);

        // Posted to the UI thread because Close must run there. Close then raises Closed, whose
        // second TrySetResult is ignored.
        vm.RequestClose += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            done.TrySetResult(vm.LoginSucceeded);
            window.Close();
        });

        // Covers the user closing the window directly. The task still completes with the current
        // LoginSucceeded value.
        window.Closed += (_, _) =>
        {
            vm.PropertyChanged -= window.OnVmChanged;
            done.TrySetResult(vm.LoginSucceeded);
        };

        window.Show();
        Program.Log("login window shown");
        return done.Task;
    }

    /// <summary>
    /// Posting rather than calling Refresh directly allows PropertyChanged to be raised from any
    /// thread. Each change queues a full Refresh.
    /// </summary>
    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);
}
