/*
 * Binds a reply-template view model to this window, closes the window when the model requests
 * closing or reports a pick, and starts loading once the window opens.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AlveNix.Core.Templates;
using AvaloniaWindow = Avalonia.Controls.Window;

namespace AlveNix.Desktop.Views;

public partial class ReplyTemplatesWindow : AvaloniaWindow
{
    public ReplyTemplatesWindow()
    {
        InitializeComponent();
    }

    public ReplyTemplatesWindow(ReplyTemplatesViewModel vm) : this()
    {
        DataContext = vm;
        // Posting Close to the UI thread lets these events be raised from any thread.
        vm.RequestClose += () => Avalonia.Threading.Dispatcher.UIThread.Post(Close);
        vm.Picked += _ => Avalonia.Threading.Dispatcher.UIThread.Post(Close);
        Opened += async (_, _) => await vm.LoadAsync();
    }
}
