using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AlveNix.Core;
using AlveNix.Core.Contacts;
using AlveNix.Core.ViewModels;

namespace AlveNix.Desktop.Views;

/// <summary>
/// The window's state and its wiring: the compose model from the DataContext, the editor page in
/// a NativeWebView behind a <see cref="WebBridge"/>, and the handlers of the window's buttons.
/// </summary>
public partial class ComposeWindow : Window
{
    /// <summary>The largest single attachment, as the compose model checks it (25 MB).</summary>
    private const long MaxAttachmentBytes = ComposeViewModel.MaxAttachmentBytes;

    /// <summary>Above this total the attachment summary warns (about 20 MB); sending is never blocked by it.</summary>
    private const long LargeTotalBytes = 20L * 1024 * 1024;

    private ComposeViewModel? _vm;
    private ObservableCollection<AttachmentItem>? _watchedAttachments;
    private readonly NativeWebView _web = new();
    private WebBridge _bridge = null!;
    private string _fontName = Fonts[0];

    // Set once the model asked to close, so closing the window no longer goes through the model.
    private bool _closeRequested;

    /// <summary>Called from the constructor once the XAML is loaded.</summary>
    private void WireUp()
    {
        _bridge = new WebBridge(_web, OnPageMessage);
        this.FindControl<Border>("EditorHost")!.Child = _web;

        var fonts = this.FindControl<ComboBox>("FontBox")!;
        fonts.ItemsSource = Fonts;
        fonts.SelectedIndex = 0;
        var sizes = this.FindControl<ComboBox>("SizeBox")!;
        sizes.ItemsSource = Sizes;
        // execCommand's fontSize takes 1-7; "12" (index 2, size 3) is the browser's normal size.
        sizes.SelectedIndex = 2;

        // The hints are only advice: they show on leaving a line and never stop sending. Each line
        // suggests the contacts that match the entry being typed.
        foreach (var which in new[] { "To", "Cc", "Bcc" })
        {
            var box = this.FindControl<AutoCompleteBox>(which + "Box")!;
            var hint = this.FindControl<TextBlock>(which + "Hint")!;
            box.LostFocus += (_, _) => ShowAddressHint(box.Text ?? string.Empty, hint);
            var line = Enum.Parse<AddressLine>(which);
            // Choosing with the mouse has already taken focus off the line, so a hint judged on the typed text is judged again on the new line.
            SetUpSuggestions(box, vm => vm.SuggestContactsAsync(line), (typed, contact) =>
            {
                var picked = ComposeViewModel.PickContact(contact, typed);
                if (hint.IsVisible) ShowAddressHint(picked, hint);
                return picked;
            });
        }

        Closed += (_, _) => _bridge.Dispose();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmChanged;
            _vm.RequestClose -= OnRequestClose;
            _vm.RequestMinimize -= OnRequestMinimize;
        }

        _vm = DataContext as ComposeViewModel;
        if (_vm is null) return;
        _vm.PropertyChanged += OnVmChanged;
        _vm.RequestClose += OnRequestClose;
        _vm.RequestMinimize += OnRequestMinimize;

        LoadContent(_vm.Body);
        RevealFilledRows();
        UpdateOptions();
        WatchAttachments();
    }

    private void OnRequestClose(ComposeViewModel _)
    {
        _closeRequested = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(Close);
    }

    private void OnRequestMinimize(ComposeViewModel _) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => WindowState = WindowState.Minimized);

    /// <summary>Closing the window is the model's close: with unsaved work it asks to save the draft first.</summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (_closeRequested || _vm is null) return;
        e.Cancel = true;
        CloseWithEditorBodyAsync(_vm).SafeFireAndForget();
    }

    private async Task CloseWithEditorBodyAsync(ComposeViewModel vm)
    {
        // Typing since the last save is read from the editor first, so a save on closing keeps it.
        if (vm.HasUnsavedWork) vm.Body = await ReadBodyAsync();
        await vm.CloseAsync();
    }

    // ------------- buttons -------------

    private void ShowCc_Click(object? sender, RoutedEventArgs e) => ShowRow("Cc", focus: true);
    private void ShowBcc_Click(object? sender, RoutedEventArgs e) => ShowRow("Bcc", focus: true);
    private void HideCc_Click(object? sender, RoutedEventArgs e) { if (_vm is not null) _vm.Cc = string.Empty; HideRow("Cc"); }
    private void HideBcc_Click(object? sender, RoutedEventArgs e) { if (_vm is not null) _vm.Bcc = string.Empty; HideRow("Bcc"); }

    private void Format_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is string command) Exec(command);
    }

    private void Font_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if ((sender as ComboBox)?.SelectedItem is not string font || font == _fontName) return;
        _fontName = font;
        Exec("fontName", font);
    }

    private void Size_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Sizes holds seven entries, matching execCommand's font sizes 1 to 7.
        if (sender is ComboBox { SelectedIndex: >= 0 and var index } && _vm is not null && IsLoaded)
            Exec("fontSize", (index + 1).ToString());
    }

    private async void InsertLink_Click(object? sender, RoutedEventArgs e) => await InsertLinkAsync();
    private async void InsertImage_Click(object? sender, RoutedEventArgs e) => await InsertImageAsync();
    private async void Attach_Click(object? sender, RoutedEventArgs e) => await AttachAsync();
    private async void ContactLists_Click(object? sender, RoutedEventArgs e) => await ShowContactListsAsync();
    private async void Templates_Click(object? sender, RoutedEventArgs e) => await ShowTemplatesAsync();
    private async void Refine_Click(object? sender, RoutedEventArgs e) => await RunAiAsync(vm => vm.RefineDraftCommand);
    private async void SuggestDrafts_Click(object? sender, RoutedEventArgs e) => await RunAiAsync(vm => vm.GenerateComposeDraftsCommand);
    private async void Send_Click(object? sender, RoutedEventArgs e) => await SendAsync();
    private async void Schedule_Click(object? sender, RoutedEventArgs e) => await ScheduleSendAsync();
    private async void SaveDraft_Click(object? sender, RoutedEventArgs e) => await SaveDraftAsync();

    private void Discard_Click(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null) CloseWithEditorBodyAsync(_vm).SafeFireAndForget();
    }

    private async void LargeFile_Click(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // The link goes above what is in the editor now, not the body last read from it.
        _vm.Body = await ReadBodyAsync();
        if (_vm.AddLargeFileCommand.CanExecute(null)) _vm.AddLargeFileCommand.Execute(null);
    }

    private void Priority_Click(object? sender, RoutedEventArgs e) { if (_vm is not null) _vm.IsHighPriority = !_vm.IsHighPriority; }
    private void Confidential_Click(object? sender, RoutedEventArgs e) { if (_vm is not null) _vm.IsConfidential = !_vm.IsConfidential; }
    private void Receipt_Click(object? sender, RoutedEventArgs e) { if (_vm is not null) _vm.RequestReadReceipt = !_vm.RequestReadReceipt; }
    private void Sign_Click(object? sender, RoutedEventArgs e) { if (_vm is not null) _vm.IsSigned = !_vm.IsSigned; }
    private void Encrypt_Click(object? sender, RoutedEventArgs e) { if (_vm is not null) _vm.IsEncrypted = !_vm.IsEncrypted; }
}
