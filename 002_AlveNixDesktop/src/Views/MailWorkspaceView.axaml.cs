/*
 * Code-behind for a mail workspace that connects the folder tree, the mail list, a pane-edge thumb
 * and an "all" toggle to a MailWorkspaceViewModel, and keeps a four-column grid sized to match.
 * OnDataContextChanged moves property-change subscriptions from the old view model to the new one.
 * OnChanged reacts only to layout-relevant properties, and control resizes also trigger a layout
 * pass. Both queue UpdateColumns on the UI thread. UpdateColumns derives the folder, list, reading
 * and rail column widths from the reading, filing and folder-pane state and the current width.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using AlveNix.Core.Models;
using AlveNix.Core.Records;
using AlveNix.Core.ViewModels;

namespace AlveNix.Desktop.Views;

public partial class MailWorkspaceView : UserControl
{
    private MailWorkspaceViewModel? _vm;

    public MailWorkspaceView()
    {
        InitializeComponent();
        InitializeServices();

        // Selecting a tree node pushes it to the folder list view model. A non-Folder item sets it
        // to null.
        var tree = this.FindControl<TreeView>("FolderTree")!;
        tree.SelectionChanged += (_, _) =>
        {
            if (_vm is not null)
                _vm.FolderListVM.SelectedFolder = tree.SelectedItem as Folder;
        };

        var list = this.FindControl<ListBox>("MailList")!;
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is { } item)
                list.ScrollIntoView(item);
        };
        // The "narrow" style class tracks the list's own width, switching on below 600 pixels.
        list.SizeChanged += (_, e) =>
            list.Classes.Set("narrow", e.NewSize.Width < 600);
        // A double-click opens the message in its own window.
        list.DoubleTapped += (_, _) =>
        {
            if (list.SelectedItem is EmailSummary mail && TopLevel.GetTopLevel(this)?.DataContext is SyvaNix.ViewModels.MainViewModel main)
                _ = main.OpenEmailInWindowAsync(mail.Id);
        };

        var edge = this.FindControl<Thumb>("FolderPaneEdge")!;
        edge.DragDelta += (_, e) => _vm?.FolderPane.ResizeBy(e.Vector.X);
        edge.DragCompleted += (_, _) => _vm?.FolderPane.Save();
        edge.DoubleTapped += (_, e) =>
        {
            _vm?.FolderPane.Toggle();
            // Marking the double-tap handled stops it from bubbling to ancestor handlers.
            e.Handled = true;
        };

        var all = this.FindControl<ToggleButton>("AllToggle")!;
        all.Click += (_, _) =>
        {
            if (_vm is not null)
                _vm.EmailListVM.ShowUnreadOnly = false;
            // Forcing the checked state back on means a second click cannot uncheck the toggle.
            all.IsChecked = true;
        };
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Detaching from the previous view model first ensures it no longer triggers layout passes
        // on this view.
        if (_vm is not null)
        {
            _vm.EmailListVM.PropertyChanged -= OnChanged;
            _vm.ReadingPaneVM.PropertyChanged -= OnChanged;
            _vm.FilingPanelVM?.PropertyChanged -= OnChanged;
            _vm.FolderListVM.FilingLocationRequested -= OnFilingLocationRequested;
            _vm.FolderPane.PropertyChanged -= OnChanged;
        }

        _vm = DataContext as MailWorkspaceViewModel;

        if (_vm is not null)
        {
            _vm.EmailListVM.PropertyChanged += OnChanged;
            _vm.ReadingPaneVM.PropertyChanged += OnChanged;
            _vm.FilingPanelVM?.PropertyChanged += OnChanged;
            _vm.FolderListVM.FilingLocationRequested += OnFilingLocationRequested;
            _vm.FolderPane.PropertyChanged += OnChanged;
        }

        UpdateColumns();
    }

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);

        // Width changes are what squeeze the middle column narrower, so they're the only
        // resize that needs recomputing.
        if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 1)
            UpdateColumns();
    }

    /// <summary>
    /// The filing window is opened from a queued UI-thread call rather than inside the raising
    /// handler.
    /// </summary>
    private void OnFilingLocationRequested(object? sender, Folder folder)
        => Dispatcher.UIThread.Post(() => HostWindows.ShowFolderFiling(folder));

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Matching is by property name only, so the same name raised by any subscribed source also
        // triggers a recompute.
        if (e.PropertyName is nameof(EmailListViewModel.SelectedEmail)
            or nameof(ReadingPaneViewModel.IsMaximized)
            or nameof(ReadingPaneViewModel.DisplayedEmail)
            or nameof(FilingPanelViewModel.IsVisible)
            or nameof(FilingPanelViewModel.IsPanelOpen)
            or nameof(FolderPaneLayout.ColumnWidth))
            Dispatcher.UIThread.Post(UpdateColumns);
    }

    private void UpdateColumns()
    {
        if (this.FindControl<Grid>("Columns") is not { } grid || _vm is null)
            return;

        var readOpen = _vm.ReadingPaneVM.DisplayedEmail is not null;
        var maximized = readOpen && _vm.ReadingPaneVM.IsMaximized;

        var filing = _vm.FilingPanelVM;
        // The filing rail only shows beside an open message. It is 300 pixels when open, 36 when
        // collapsed, and 0 otherwise.
        var filingShown = filing?.IsVisible == true && readOpen;
        var rail = filingShown ? filing!.IsPanelOpen ? 300 : 36 : 0;

        const double stacked = 440;
        var width = Bounds.Width;
        // Before layout, Bounds.Width is 0. Treating it as infinite skips the squeeze rules below.
        var tight = width > 0 ? width : double.PositiveInfinity;
        var listFloor = 330;
        var folder = _vm.FolderPane.ColumnWidth;

        // For example, with width 1200, folder 220 and rail 300: 1200-220-330-300 = 350 < 440, so
        // the list floor drops to 260.
        if (readOpen && !maximized && tight - folder - listFloor - rail < stacked)
            listFloor = 260;

        // Continuing the example: 1200-220-260-300 = 420 is still under 440, so an expanded folder
        // pane is hidden for this pass.
        if (readOpen && !maximized && !_vm.FolderPane.IsCollapsed
            && tight - folder - listFloor - rail < stacked)
            folder = 0;

        grid.ColumnDefinitions[0].Width = maximized
            ? new GridLength(0)
            : new GridLength(folder);

        var column = grid.ColumnDefinitions[1];
        column.Width = maximized
            ? new GridLength(0)
            : readOpen
                ? new GridLength(2, GridUnitType.Star)
                : new GridLength(1, GridUnitType.Star);
        // The list shares space 2:3 with the reading column. It is bounded between the floor and
        // 440 only while a message is shown unmaximized.
        column.MinWidth = readOpen && !maximized ? listFloor : 0;
        column.MaxWidth = readOpen && !maximized ? stacked : double.PositiveInfinity;

        grid.ColumnDefinitions[2].Width = readOpen
            ? new GridLength(3, GridUnitType.Star)
            : new GridLength(0);

        grid.ColumnDefinitions[3].Width = new GridLength(rail);
    }
}
