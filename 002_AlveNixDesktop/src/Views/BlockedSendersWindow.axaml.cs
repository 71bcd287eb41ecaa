using Avalonia.Controls;
using AlveNix.Core.Rules;

namespace AlveNix.Desktop.Views;

/// <summary>Settings → Blocked senders for one mailbox.</summary>
public partial class BlockedSendersWindow : Window
{
    /// <summary>Parameterless constructor kept for Avalonia XAML loading.</summary>
    public BlockedSendersWindow() => InitializeComponent();

    /// <summary>Opens the mailbox's blocked senders, wired to close itself when asked.</summary>
    public BlockedSendersWindow(BlockedSendersViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose += () => Avalonia.Threading.Dispatcher.UIThread.Post(Close);
    }
}
