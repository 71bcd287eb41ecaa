/*
 * Window that shows an out-of-office view model as its data context and closes itself whenever
 * that model raises RequestClose.
 */
using Avalonia.Controls;
using AlveNix.Core.OutOfOffice;

namespace AlveNix.Desktop.Views;

public partial class OutOfOfficeWindow : Window
{
    public OutOfOfficeWindow()
    {
        InitializeComponent();
    }

    public OutOfOfficeWindow(OutOfOfficeViewModel vm) : this()
    {
        DataContext = vm;
        // Posting Close to the UI thread lets the view model raise RequestClose from any thread.
        vm.RequestClose += () => Avalonia.Threading.Dispatcher.UIThread.Post(Close);
    }
}
