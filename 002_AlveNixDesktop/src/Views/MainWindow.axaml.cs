/*
 * Code-behind for the main window: it wires keyboard shortcuts, the help and Ask windows, and
 * tracks its MainViewModel. When the data context changes, it detaches from the old view model
 * before attaching to the new one. It then reacts to three signals: a vault pop-out request,
 * changes to the event editor property, and composers being added. Windows opened in response are
 * posted to the UI thread, so they run after the current notification has finished.
 */
using System;
using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AlveNix.Core.Services;
using AlveNix.Core.ViewModels;
using SyvaNix.ViewModels;
using Key = Avalonia.Input.Key;

namespace AlveNix.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Kept so that the handlers attached in OnDataContextChanged can later be detached from this
    /// same instance.
    /// </summary>
    private MainViewModel? _vm;
    /// <summary>
    /// The one open event editor, or null; its Closed handler clears it.
    /// </summary>
    private EventEditorWindow? _eventEditor;

    public MainWindow()
    {
        InitializeComponent();

        // Activating this window marks the app as active.
        Activated += (_, _) => AppActivity.NotifyActivated();

        KeyDown += (_, e) =>
        {
            // Meta+Shift+A — toggle the microphone.
            if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Meta)
                               && e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                // The shortcut is consumed only when voice is available. Otherwise e.Handled stays
                // false and the key keeps routing.
                if (DataContext is MainViewModel vm && (vm.VoiceVM?.IsAvailable ?? false))
                {
                    e.Handled = true;
                    vm.VoiceVM!.MicCommand.Execute(null);
                }
            }

            // Meta+Shift+F — file the open message.
            if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Meta)
                               && e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                // Same pattern: the key is marked handled only when the file command can run.
                if (DataContext is MainViewModel vm && vm.ReadingPaneVM.FileCommand.CanExecute(null))
                {
                    e.Handled = true;
                    vm.ReadingPaneVM.FileCommand.Execute(null);
                }
            }
        };
    }

    // Help items open support forms; the flyout closes as the form opens.
    private void HelpFeedback_Click(object? sender, RoutedEventArgs e)
    {
        this.FindControl<Button>("HelpButton")?.Flyout?.Hide();
        SupportWindows.Open((sender as Control)?.Tag as string);
    }

    private AskTelnotorWindow? _ask;

    // Ask TelnoTor: one window, brought to the front when it is already open.
    private void AskTelnotor_Click(object? sender, RoutedEventArgs e)
    {
        // Matches only a non-null, visible instance; a hidden or closed one leads to a new window.
        if (_ask is { IsVisible: true })
        {
            _ask.Activate();
            return;
        }
        _ask = new AskTelnotorWindow();
        // Clearing the field on close means the next click builds a fresh window instead of
        // activating a closed one.
        _ask.Closed += (_, _) => _ask = null;
        _ask.Show(this);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detaching first stops a replaced view model's events from reaching this window and
        // prevents handlers from being attached twice.
        if (_vm is not null)
        {
            _vm.OpenComposers.CollectionChanged -= OnComposersChanged;
            _vm.PropertyChanged -= OnVmChanged;
            _vm.VaultPopOutRequested -= OnVaultPopOut;
        }
        _vm = DataContext as MainViewModel;
        if (_vm is not null)
        {
            _vm.OpenComposers.CollectionChanged += OnComposersChanged;
            _vm.PropertyChanged += OnVmChanged;
            _vm.VaultPopOutRequested += OnVaultPopOut;
        }
    }

    private void OnVaultPopOut()
    {
        if (_vm is not null)
            HostWindows.ShowVault(_vm.VaultGridVM, _vm.DockVaultBack);
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.EventEditorVM))
            return;

        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var vm = _vm?.EventEditorVM;
            // If EventEditorVM changes from A to B, the editor showing A closes with
            // ClosedByViewModel set, then an editor for B opens. If it becomes null, only the
            // close runs.
            if (_eventEditor is not null && !ReferenceEquals(_eventEditor.DataContext, vm))
            {
                _eventEditor.ClosedByViewModel = true;
                _eventEditor.Close();
                _eventEditor = null;
            }

            if (vm is not null && _eventEditor is null)
            {
                _eventEditor = new EventEditorWindow { DataContext = vm };
                _eventEditor.Closed += (_, _) => _eventEditor = null;
                _eventEditor.ShowDialog(this);
            }
        });
    }

    private void OnComposersChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Removals and resets carry no new items, so only additions are handled.
        if (e.NewItems is null)
            return;

        // ToList takes a snapshot of the added composers before any work is posted.
        foreach (var composer in System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<ComposeViewModel>(e.NewItems)))
        {
            // Each added composer pops out after the current change completes, but only if its
            // command allows it.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (composer.PopOutCommand.CanExecute(null))
                    composer.PopOutCommand.Execute(null);
            });
        }
    }
}
