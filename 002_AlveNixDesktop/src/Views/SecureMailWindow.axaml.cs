/*
 * Window that binds a secure-mail view model and closes itself when that model asks.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using AlveNix.Core.Security.SMime;

namespace AlveNix.Desktop.Views;

public partial class SecureMailWindow : Window
{
    public SecureMailWindow()
    {
        InitializeComponent();
    }

    public SecureMailWindow(SecureMailViewModel vm) : this()
    {
        DataContext = vm;

        // Posting to the UI thread lets RequestClose fire from any thread.
        vm.RequestClose += () => Dispatcher.UIThread.Post(Close);
    }
}
