/*
 * Window that shows a block-sender view model and closes itself when that model raises its close
 * request.
 */
namespace AlveNix.Desktop.Views;

using Avalonia.Controls;
using AlveNix.Core.Rules;

public partial class BlockSenderWindow : Window
{
    public BlockSenderWindow() => InitializeComponent();

    public BlockSenderWindow(BlockSenderViewModel vm) : this()
    {
        DataContext = vm;

        // Close is posted to the UI thread, because window operations must run there.
        vm.RequestClose += () => Avalonia.Threading.Dispatcher.UIThread.Post(Close);
    }
}
