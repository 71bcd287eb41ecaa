/*
 * Code-behind for a mail compose control whose body is edited inside a WebView2 page marked
 * contenteditable. The constructor picks default font values, wires the load, unload and
 * DataContext events, and starts WebView setup without awaiting it. Once the core is ready, the
 * view model's Body is wrapped in a full HTML document and navigated to, and it is reloaded
 * whenever Body changes. The page posts messages back: Ctrl+Enter starts a send, and every edit
 * posts the plain text to the view model. Toolbar handlers run execCommand scripts in the page,
 * and the send, save and AI handlers copy the page's HTML or text back into Body first.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using AlveNix.Core;
using AlveNix.Core.Models;
using AlveNix.Core.ViewModels;
using Telnotor.Identity.Client;

namespace SyvaNix.Views;

public partial class ComposeView : UserControl
{
    /// <summary>
    /// Set only after the core exists and the message handler is attached. InitializeWebViewAsync
    /// returns early once it is true, and the DataContext and PropertyChanged handlers check it so
    /// that LoadContent is not called before then.
    /// </summary>
    private bool _isWebViewInitialized;
    public ComposeView()
    {
        InitializeComponent();

        // Runs right after InitializeComponent, so the picker items from XAML already exist. The
        // method detaches the SelectionChanged handlers, so choosing the defaults sends no
        // execCommand to the page.
        SetDefaultFormattingPickerValues();

        Loaded += ComposeView_Loaded;
        Unloaded += ComposeView_Unloaded;

        DataContextChanged += ComposeView_DataContextChanged;

        // The constructor returns while the environment and core are still being created, so
        // Loaded and DataContextChanged can run first. A Body that arrives before the core is
        // ready is loaded at the end of initialization.
        InitializeWebViewAsync();

    }
    private void ComposeView_Unloaded(object sender, RoutedEventArgs e)
    {
        // CoreWebView2 is still null if the control unloads before initialization has finished,
        // and then there is no handler to detach.
        if (BodyWebView?.CoreWebView2 != null)
        {
            BodyWebView.CoreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived;
        }

        BodyWebView?.Dispose();
    }

    private async void InitializeWebViewAsync()
    {
        if (_isWebViewInitialized || BodyWebView == null)
            return;

        try
        {
            // CoreWebView2 stays null until EnsureCoreWebView2Async completes. Every handler below
            // checks for that null before it runs a script.
            var environment = await Helpers.WebView2Factory.GetSharedEnvironmentAsync();
            await BodyWebView.EnsureCoreWebView2Async(environment);
            BodyWebView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
            BodyWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            BodyWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // The handler is attached before the flag is set and before the first LoadContent, so
            // messages from the first page are received.
            BodyWebView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            _isWebViewInitialized = true;
            // If DataContext was set while the core was still being created, DataContextChanged
            // skipped LoadContent because the flag was false. This call loads that Body now.
            if (DataContext is ComposeViewModel viewModel)
            {
                LoadContent(viewModel.Body);
            }
        }
        catch (Exception)
        {
        }
    }

    // Event handler to catch the messages sent from HTML/JavaScript
    private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // The script in LoadContent posts only two kinds of string: "CtrlEnter", and
        // "TextChanged:" followed by the body's innerText.
        var message = e.TryGetWebMessageAsString();
        if (message == "CtrlEnter")
        {
            // Invoke moves the call onto the UI thread, because TriggerSendEmail reads DataContext
            // and calls into the WebView.
            Dispatcher.Invoke(() =>
            {
                TriggerSendEmail();
            });
        }
        else if (message != null && message.StartsWith("TextChanged:"))
        {
            // 12 is the length of "TextChanged:", so "TextChanged:Hi" yields "Hi". An empty body
            // yields an empty string.
            var currentText = message.Substring(12);
            var vm = DataContext as ComposeViewModel;
            if (vm != null)
            {
                Dispatcher.Invoke(() =>
                {
                    // The returned task is handed to SafeFireAndForget and not awaited, so the
                    // message handler returns at once.
                    vm.HandleDraftTextChanged(currentText).SafeFireAndForget(null, "HandleDraftTextChanged");
                });
            }
        }
    }
    private void ComposeView_Loaded(object sender, RoutedEventArgs e)
    {
        // Focus is queued through the dispatcher instead of being set directly, so it runs after
        // the current Loaded processing.
        Dispatcher.BeginInvoke((Action)(() =>
        {
            ToTextBox.Focus();
        }));
    }

    private async void ComposeView_DataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // The subscription lets later Body changes reload the editor, and IsComposeDraftsOpen
        // changes toggle its visibility. The old model is unsubscribed below so that it no longer
        // drives this view.
        if (e.NewValue is ComposeViewModel viewModel)
        {
            viewModel.PropertyChanged += ViewModel_PropertyChanged;

            if (_isWebViewInitialized)
            {
                LoadContent(viewModel.Body);
            }
        }

        if (e.OldValue is ComposeViewModel oldViewModel)
        {
            oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The send, save and AI handlers below set Body, and they land here too. When the view
        // model raises PropertyChanged for the change, the whole page is reloaded from the new
        // value.
        if (e.PropertyName == nameof(ComposeViewModel.Body))
        {
            if (DataContext is ComposeViewModel viewModel && _isWebViewInitialized)
            {
                LoadContent(viewModel.Body);
            }
        }

        if (e.PropertyName == nameof(ComposeViewModel.IsComposeDraftsOpen))
        {
            if (DataContext is ComposeViewModel viewModel)
            {
                // Hidden hides the WebView but still reserves its layout space, unlike Collapsed.
                BodyWebView.Visibility = viewModel.IsComposeDraftsOpen ? Visibility.Hidden : Visibility.Visible;
            }
        }
    }
    private void LoadContent(string bodyContent)
    {
        if (BodyWebView?.CoreWebView2 == null) return;

        // A fresh 16-byte nonce, written as 32 hex characters, is made for each load. The CSP
        // allows only scripts that carry it, so the page's own script runs but script tags or
        // inline handlers inside bodyContent do not. bodyContent itself is inserted as is.
        var scriptNonce = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));

        // Wrapping body content into a full HTML document with styles and event listeners
        var htmlDocument = $@"
                <!DOCTYPE html>
                <html>
                <head>
                    <meta http-equiv=""Content-Security-Policy"" content=""script-src 'nonce-{scriptNonce}'; object-src 'none'; base-uri 'none'"">
                    <style>
                        body {{ font-family: 'Segoe UI', sans-serif; font-size: 14px; margin: 10px; color: #202124; }}
                        blockquote {{ border-left: 3px solid #E1E5E9; margin: 10px 0; padding-left: 10px; color: #5F6368; }}
                        p {{ margin: 0 0 10px 0; }}
                        img {{ max-width: 100%; height: auto; }}
                    </style>
                    <script nonce='{scriptNonce}'>
                        document.addEventListener('keydown', function(e) {{
                            if (e.ctrlKey && e.key === 'Enter') {{
                                e.preventDefault(); // Stop default browser behavior
                                window.chrome.webview.postMessage('CtrlEnter'); // Send message to C#
                            }}
                        }});
                        document.addEventListener('input', function() {{
                         window.chrome.webview.postMessage('TextChanged:' + document.body.innerText);
                }});
                    </script>
                </head>
                <body contenteditable='true' spellcheck='true'>
                    {bodyContent}
                </body>
                </html>";

        // NavigateToString replaces the whole document, so the caret position, selection and undo
        // history are lost on every reload.
        BodyWebView.NavigateToString(htmlDocument);
    }

    /// <summary>
    /// The Cc and Bcc toggles only show or collapse their grids.
    /// </summary>
    private void CcToggle_Checked(object sender, RoutedEventArgs e)
    {
        CcGrid.Visibility = Visibility.Visible;
    }

    private void CcToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        CcGrid.Visibility = Visibility.Collapsed;
    }

    private void BccToggle_Checked(object sender, RoutedEventArgs e)
    {
        BccGrid.Visibility = Visibility.Visible;
    }

    private void BccToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        BccGrid.Visibility = Visibility.Collapsed;
    }

    private async void BoldButton_Click(object sender, RoutedEventArgs e)
    {
        if (BodyWebView?.CoreWebView2 == null)
        {
            return;
        }
        // execCommand toggles bold on the selection. The toggles are then refreshed from the page,
        // so they show the state the editor actually reports.
        await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.execCommand('bold', false, null)");
        await UpdateFormattingButtonsAsync();
    }

    private async void ItalicButton_Click(object sender, RoutedEventArgs e)
    {
        if (BodyWebView?.CoreWebView2 == null) return;
        await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.execCommand('italic', false, null)");
        await UpdateFormattingButtonsAsync();
    }

    private async void UnderlineButton_Click(object sender, RoutedEventArgs e)
    {
        if (BodyWebView?.CoreWebView2 == null) return;
        await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.execCommand('underline', false, null)");
        await UpdateFormattingButtonsAsync();
    }

    private async void BodyWebView_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Clicking into the text refreshes the toolbar to the formatting at the new caret.
        await UpdateFormattingButtonsAsync();
    }

    private async Task UpdateFormattingButtonsAsync()
    {
        if (BodyWebView?.CoreWebView2 == null) return;

        // Each queryCommandState result comes back as the JSON text "true" or "false", which
        // bool.Parse accepts.
        var isBoldJson = await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.queryCommandState('bold')");
        var isItalicJson = await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.queryCommandState('italic')");
        var isUnderlineJson = await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.queryCommandState('underline')");
        BoldToggle.IsChecked = bool.Parse(isBoldJson);
        ItalicToggle.IsChecked = bool.Parse(isItalicJson);
        UnderlineToggle.IsChecked = bool.Parse(isUnderlineJson);

        // Temporarily disable ComboBox event handlers to avoid triggering commands
        FontFamilyPicker.SelectionChanged -= FontFamilyPicker_SelectionChanged;
        // Both handlers are detached while items are selected to mirror the page, so setting
        // SelectedItem does not send execCommand back into the page. The finally block reattaches
        // them even if a script call throws.
        FontSizePicker.SelectionChanged -= FontSizePicker_SelectionChanged;

        try
        {
            // queryCommandValue results come back JSON-quoted, e.g. "\"Segoe UI\"" or "\"3\"". The
            // trims below turn these into Segoe UI and 3.
            var fontNameRaw = await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.queryCommandValue('fontName')");
            var fontSizeRaw = await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.queryCommandValue('fontSize')");

            // Clean up JS string output by removing quotes
            var cleanFontName = fontNameRaw?.Trim('"', '\'');
            var cleanFontSize = fontSizeRaw?.Trim('"');

            // Match and select FontFamily Item
            if (!string.IsNullOrEmpty(cleanFontName))
            {
                foreach (FontFamily fontObj in FontFamilyPicker.Items)
                {
                    // The match is a case-insensitive substring test, and the first item whose
                    // Source contains the name wins. If nothing matches, the current selection is
                    // kept.
                    if (fontObj.Source.Contains(cleanFontName, StringComparison.OrdinalIgnoreCase))
                    {
                        FontFamilyPicker.SelectedItem = fontObj;
                        break;
                    }
                }
            }

            // Match and select FontSize Item
            if (!string.IsNullOrEmpty(cleanFontSize))
            {
                foreach (ComboBoxItem item in FontSizePicker.Items)
                {
                    // Sizes are matched against Tag, the same value
                    // FontSizePicker_SelectionChanged passes to execCommand('fontSize'), not
                    // against the displayed Content.
                    if (item.Tag?.ToString() == cleanFontSize)
                    {
                        FontSizePicker.SelectedItem = item;
                        break;
                    }
                }
            }
        }
        finally
        {
            // Re-attach the event handlers
            FontFamilyPicker.SelectionChanged += FontFamilyPicker_SelectionChanged;
            FontSizePicker.SelectionChanged += FontSizePicker_SelectionChanged;
        }
    }

    private void AttachFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Title = "Select files to attach",
            Filter = "All files (*.*)|*.*"
        };
        if (dialog.ShowDialog() == true)
        {
            if (DataContext is ComposeViewModel vm)
            {
                foreach (var file in dialog.FileNames)
                {
                    // A path already in Attachments is skipped, so picking the same file twice
                    // adds it once.
                    if (!vm.Attachments.Contains(file))
                        vm.Attachments.Add(file);
                }

            }
        }
    }

    private async void AlignLeftButton_Click(object sender, RoutedEventArgs e)
    {
        if (BodyWebView?.CoreWebView2 == null) return;
        // UpdateFormattingButtonsAsync is not called after alignment or list commands, because it
        // reads only bold, italic, underline, font name and size.
        await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.execCommand('justifyLeft', false, null)");
    }
    private async void AlignCenterButton_Click(object sender, RoutedEventArgs e)
    {
        if (BodyWebView?.CoreWebView2 == null) return;
        await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.execCommand('justifyCenter', false, null)");
    }
    private async void AlignRightButton_Click(object sender, RoutedEventArgs e)
    {
        if (BodyWebView?.CoreWebView2 == null) return;
        await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.execCommand('justifyRight', false, null)");
    }

    private async void BulletListButton_Click(object sender, RoutedEventArgs e)
    {
        if (BodyWebView?.CoreWebView2 == null) return;
        await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.execCommand('insertUnorderedList', false, null)");
    }

    private async void NumberedListButton_Click(object sender, RoutedEventArgs e)
    {
        if (BodyWebView?.CoreWebView2 == null) return;
        await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.execCommand('insertOrderedList', false, null)");
    }
    private async void InsertImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Image files (*.png;*.jpeg;*.jpg;*.gif)|*.png;*.jpeg;*.jpg;*.gif|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                // The whole file is read and embedded as a data URI, so the image travels inside
                // the body HTML. Base64 makes it about a third larger: every 3 bytes become 4
                // characters.
                var bytes = File.ReadAllBytes(dialog.FileName);
                var base64Data = Convert.ToBase64String(bytes);
                var mimeType = GetMimeType(dialog.FileName);
                var dataUri = $"data:{mimeType};base64,{base64Data}";

                var htmlSnippet = $"<img src='{dataUri}' style='max-width:400px;'/>";
                // Single quotes are escaped because the snippet goes inside a single-quoted
                // JavaScript string. Base64 and the MIME types contain no quotes, so only the
                // attribute quotes change.
                var safeSnippet = htmlSnippet.Replace("'", "\\'");
                string script = $"document.execCommand('insertHTML', false, '{safeSnippet}')";

                await BodyWebView.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Could not load image: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
    private string GetMimeType(string filePath)
    {
        // Example: "photo.JPG" becomes ".jpg" and maps to image/jpeg. A ".bmp" picked through the
        // "All files" filter gets application/octet-stream.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        return extension switch
        {
            ".png" => "image/png",
            ".jpeg" or ".jpg" => "image/jpeg",
            ".gif" => "image/gif",
            _ => "application/octet-stream"
        };
    }
    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute = true is needed to open a URI through its registered handler, because
        // .NET Core defaults it to false.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private async void InsertLink_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new InputDialog("Enter URL:", "https://");

        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.ResponseText))
        {
            try
            {
                var url = dialog.ResponseText;
                var urlLiteral = System.Text.Json.JsonSerializer.Serialize(url);
                string script = $"document.execCommand('createLink', false, {urlLiteral})";
                await BodyWebView.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Invalid URL: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private async void TextColorMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (BodyWebView?.CoreWebView2 == null) return;
        // The colour comes from the menu item's Tag and is placed between single quotes in the
        // script. An item without a string Tag does nothing.
        if (sender is MenuItem menuItem && menuItem.Tag is string colorHex)
        {
            string script = $"document.execCommand('foreColor', false, '{colorHex}')";
            await BodyWebView.CoreWebView2.ExecuteScriptAsync(script);
        }
    }
    private async void HighlightColorMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (BodyWebView?.CoreWebView2 == null) return;
        if (sender is MenuItem menuItem && menuItem.Tag is string colorHex)
        {
            string script = $"document.execCommand('hiliteColor', false, '{colorHex}')";
            await BodyWebView.CoreWebView2.ExecuteScriptAsync(script);
        }
    }
    private async void FontFamilyPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BodyWebView?.CoreWebView2 == null) return;
        // Runs on user selection only, since UpdateFormattingButtonsAsync and
        // SetDefaultFormattingPickerValues select items with this handler detached.
        if (FontFamilyPicker.SelectedItem is System.Windows.Media.FontFamily selectedFont)
        {
            var fontName = selectedFont.Source;

            string script = $"document.execCommand('fontName', false, '{fontName}')";

            await BodyWebView.CoreWebView2.ExecuteScriptAsync(script);
        }
    }
    private async void FontSizePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BodyWebView?.CoreWebView2 == null) return;
        if (FontSizePicker.SelectedItem is ComboBoxItem selectedSize)
        {
            var size = selectedSize.Tag as string;

            // A size item without a string Tag sends nothing.
            if (size == null) return;

            string script = $"document.execCommand('fontSize', false, '{size}')";

            await BodyWebView.CoreWebView2.ExecuteScriptAsync(script);
        }
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        // The Send button, the WPF Ctrl+Enter handler and the page's CtrlEnter message all go
        // through TriggerSendEmail.
        TriggerSendEmail();
    }

    private async void SaveDraftButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a ready editor, the draft is saved with the Body it already holds.
        var htmlResult = BodyWebView?.CoreWebView2 == null ? null : await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.body.innerHTML;");
        // innerHTML comes back JSON-encoded, e.g. "\"<p>Hi</p>\"", and decodes to <p>Hi</p>. When
        // htmlResult is null, Body keeps its current value.
        var outputHtml = htmlResult == null ? null : System.Text.Json.JsonSerializer.Deserialize<string>(htmlResult);

        if (DataContext is ComposeViewModel vm)
        {
            if (htmlResult != null) vm.Body = outputHtml ?? string.Empty;
            vm.SaveDraftCommand.Execute(null);
        }
    }

    private async void TriggerSendEmail()
    {
        // While the view model reports IsSending, a repeated click or Ctrl+Enter does nothing.
        if (DataContext is ComposeViewModel viewModel && !viewModel.IsSending)
        {
            // The editor's HTML is copied into Body first, so the send command sees what is on
            // screen.
            // Without a ready editor, the mail is sent with the Body it already holds.
            if (BodyWebView?.CoreWebView2 != null)
            {
                var htmlResult = await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.body.innerHTML;");
                var deserializedHtmlBody = System.Text.Json.JsonSerializer.Deserialize<string>(htmlResult);

                viewModel.Body = deserializedHtmlBody ?? string.Empty;
            }

            // CanExecute is asked after Body is updated, so it judges the content now on screen.
            if (viewModel.SendEmailCommand.CanExecute(null))
                viewModel.SendEmailCommand.Execute(null);
        }
    }

    private async void AiPolishButton_Click(object sender, RoutedEventArgs e)
    {
        if (BodyWebView?.CoreWebView2 == null) return;
        if (DataContext is ComposeViewModel vm)
        {
            // Polish reads innerText, not innerHTML, so formatting is dropped from Body before
            // RefineDraftCommand runs. If the result is not a valid JSON string, only its
            // surrounding quotes are stripped.
            var innerText = await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.body.innerText");
            try
            {
                innerText = System.Text.Json.JsonSerializer.Deserialize<string>(innerText) ?? string.Empty;
            }
            catch
            {
                innerText = innerText.Trim('"');
            }

            vm.Body = innerText;

            vm.RefineDraftCommand.Execute(null);
        }
    }

    private async void AiDraftsButton_Click(object sender, RoutedEventArgs e)
    {
        if (BodyWebView?.CoreWebView2 == null) return;
        if (DataContext is ComposeViewModel vm)
        {
            // The HTML is read and handed to SaveQuotedTrailFromHtml before Body is replaced with
            // plain text. Both reads happen before Body is set, since setting Body can reload the
            // page through ViewModel_PropertyChanged.
            var htmlResult = await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.body.innerHTML");
            try
            {
                htmlResult = System.Text.Json.JsonSerializer.Deserialize<string>(htmlResult) ?? string.Empty;
            }
            catch
            {
                htmlResult = htmlResult.Trim('"');
            }

            vm.SaveQuotedTrailFromHtml(htmlResult);

            var innerText = await BodyWebView.CoreWebView2.ExecuteScriptAsync("document.body.innerText");
            try
            {
                innerText = System.Text.Json.JsonSerializer.Deserialize<string>(innerText) ?? string.Empty;
            }
            catch
            {
                innerText = innerText.Trim('"');
            }

            vm.Body = innerText;

            vm.GenerateComposeDraftsCommand.Execute(null);
        }
    }

    private void DraftCard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button &&
            button.CommandParameter is GeneratedDraft draft &&
            DataContext is ComposeViewModel vm)
        {
            // The clicked card's CommandParameter carries its GeneratedDraft, which is passed on
            // as the command argument.
            vm.UseComposeDraftCommand.Execute(draft);
        }
    }

    private void CloseDraftsPanel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ComposeViewModel vm)
        {
            vm.IsComposeDraftsOpen = false;
        }
    }

    private void CloseDraftsPanel_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ComposeViewModel vm)
        {
            // Same effect as the RoutedEventArgs overload above, for a handler wired to a mouse
            // button event.
            vm.IsComposeDraftsOpen = false;
        }
    }

    private void ComposeView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown tunnels, so Ctrl+Enter in the other fields is caught before the focused
        // control sees it. Setting Handled stops the Enter from also reaching that control. Inside
        // the editor, the page's own keydown listener posts CtrlEnter as well.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            e.Handled = true;
            TriggerSendEmail();
        }
    }
    private void SetDefaultFormattingPickerValues()
    {
        // Temporarily disable handlers
        FontFamilyPicker.SelectionChanged -= FontFamilyPicker_SelectionChanged;
        FontSizePicker.SelectionChanged -= FontSizePicker_SelectionChanged;

        try
        {

            // Set default Font Family
            foreach (System.Windows.Media.FontFamily font in FontFamilyPicker.Items)
            {
                // The defaults, "Segoe UI" and 14, match the body font in LoadContent's CSS. The
                // size here is matched by Content, while UpdateFormattingButtonsAsync matches by
                // Tag.
                if (font.Source == "Segoe UI")
                {
                    FontFamilyPicker.SelectedItem = font;
                    break;
                }
            }

            // Set default Font Size
            foreach (ComboBoxItem item in FontSizePicker.Items)
            {
                if (item.Content.ToString() == "14")
                {
                    FontSizePicker.SelectedItem = item;
                    break;
                }
            }
        }
        finally
        {
            // Reattached in finally so the handlers are restored even if a cast in either loop
            // throws, e.g. a picker item that is not a ComboBoxItem.
            FontFamilyPicker.SelectionChanged += FontFamilyPicker_SelectionChanged;
            FontSizePicker.SelectionChanged += FontSizePicker_SelectionChanged;
        }
    }
}
