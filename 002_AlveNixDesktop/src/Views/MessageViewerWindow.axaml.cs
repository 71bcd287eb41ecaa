/*
 * Sizes the window's second grid column to match the filing panel's state and closes the window
 * when the view model asks it to. Both hooks are attached once a MessageViewerViewModel becomes
 * the data context, and every panel property change re-runs the sizing on the UI thread.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using AlveNix.Core.ViewModels;
using Material.Icons.Avalonia;
using System.Runtime.Versioning;
using Avalonia.Platform;
using AlveNix.Core.Records;

namespace AlveNix.Desktop.Views;

public partial class MessageViewerWindow : Window
{
    public MessageViewerWindow()
    {
        AvaloniaXamlLoader.Load(this);

        DataContextChanged += (_, _) =>
        {
            if (DataContext is not MessageViewerViewModel vm) return;

            vm.FilingPanelVM.PropertyChanged += OnPanelChanged;
            vm.RequestClose += () => Dispatcher.UIThread.Post(Close);

            // Detaching on close stops panel changes from reaching this window afterwards.
            Closed += (_, _) =>
                vm.FilingPanelVM.PropertyChanged -= OnPanelChanged;

            UpdateColumn();
        };
    }

    /// <summary>
    /// Any property name triggers a resize, and posting keeps the grid update on the UI thread.
    /// </summary>
    private void OnPanelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => Dispatcher.UIThread.Post(UpdateColumn);

    private void UpdateColumn()
    {
        // Does nothing if the data context is another type or no Columns grid exists.
        if (DataContext is not MessageViewerViewModel vm ||
            this.FindControl<Grid>("Columns") is not Grid grid) return;

        var p = vm.FilingPanelVM;
        // A hidden panel gets 0; a visible panel gets 300 when open and 36 when closed.
        grid.ColumnDefinitions[1].Width = new GridLength(
            p.IsVisible ? p.IsPanelOpen ? 300 : 36 : 0);
    }
}
