using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AlveNix.Core;
using AlveNix.Core.Contacts;
using AlveNix.Core.Helper;
using AlveNix.Core.Models;
using AlveNix.Core.Services;
using AlveNix.Core.Templates;
using AlveNix.Core.ViewModels;
using AlveNix.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace AlveNix.Desktop.Views;

public partial class ComposeWindow : Window
{
    // ------------- binding of the VM to the window -------------

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every case below is posted to the UI thread rather than run inline, so the window is
        // touched from the UI thread and only after the current property change has finished.
        if (_vm is null) return;
        switch (e.PropertyName)
        {
            case nameof(ComposeViewModel.Body):
                // For example Reply/Reply all — the content comes in after the initialization.
                Dispatcher.UIThread.Post(() => LoadContent(_vm.Body));
                break;
            case nameof(ComposeViewModel.Cc):
            case nameof(ComposeViewModel.Bcc):
                Dispatcher.UIThread.Post(RevealFilledRows); // a template or a reply may have just filled it
                break;
            case nameof(ComposeViewModel.IsHighPriority):
            case nameof(ComposeViewModel.IsConfidential):
            case nameof(ComposeViewModel.RequestReadReceipt):
            case nameof(ComposeViewModel.IsSigned):
            case nameof(ComposeViewModel.IsEncrypted):
                Dispatcher.UIThread.Post(UpdateOptions);
                break;
            case nameof(ComposeViewModel.Attachments):
                Dispatcher.UIThread.Post(WatchAttachments);
                break;
        }
    }

    // ------------- the Cc/Bcc rows are extra: hidden until they are wanted -------------

    /// <summary>Show a row (from the link above it, or when a filled one appears).</summary>
    private void ShowRow(string which, bool focus)
    {
        this.FindControl<Grid>(which + "Row")!.IsVisible = true;
        this.FindControl<Button>("Show" + which + "Button")!.IsVisible = false;
        // Focus is posted so it happens after the row has become visible; a hidden box cannot take
        // focus.
        if (focus) Dispatcher.UIThread.Post(
            () => this.FindControl<AutoCompleteBox>(which + "Box")!.Focus());
    }

    /// <summary>Hide a row again, bring back the link that shows it and clear its address hint.</summary>
    private void HideRow(string which)
    {
        this.FindControl<Grid>(which + "Row")!.IsVisible = false;
        this.FindControl<Button>("Show" + which + "Button")!.IsVisible = true;
        // The hint is hidden with the row, so an old warning does not come back when the row is
        // shown again.
        this.FindControl<TextBlock>(which + "Hint")!.IsVisible = false;
    }

    /// <summary>A reply or a template fills its own row: make sure the person isn't behind a hidden row.</summary>
    private void RevealFilledRows()
    {
        if (_vm is null) return;
        if (!string.IsNullOrWhiteSpace(_vm.Cc)) ShowRow("Cc", focus: false);
        if (!string.IsNullOrWhiteSpace(_vm.Bcc)) ShowRow("Bcc", focus: false);
    }

    /// <summary>Which entries of a recipient line are not email addresses — never blocks.</summary>
    private static void ShowAddressHint(string text, TextBlock hint)
    {
        var odd = new List<string>();
        // A blank or null line gives no entries, so the hint is cleared and hidden. The line is split
        // as Save splits it (a comma inside a quoted name separates nothing); each piece is judged on its own.
        foreach (var item in RecipientCheck.Split(text ?? string.Empty))
        {
            int start = item.LastIndexOf('<');
            int end = item.LastIndexOf('>');
            string address = start >= 0 && end > start ? item.Substring(start + 1, end - start - 1).Trim() : item;
            if (!LooksLikeAddress.IsMatch(address)) odd.Add(item);
        }
        hint.Text = odd.Count switch
        {
            0 => string.Empty,
            1 => $"'{odd[0]}' doesn't look like an email address.",
            _ => "These don't look like email addresses: " + string.Join(", ", odd.Select(q => $"'{q}'")) + "."
        };
        hint.IsVisible = odd.Count > 0;
    }

    /// <summary>Mark the options that are on (tinted button + a chip at the top).</summary>
    private void UpdateOptions()
    {
        if (_vm is null) return;
        this.FindControl<Button>("PriorityToggle")!.Classes.Set("on", _vm.IsHighPriority);
        this.FindControl<Button>("ConfidentialToggle")!.Classes.Set("on", _vm.IsConfidential);
        this.FindControl<Button>("ReceiptToggle")!.Classes.Set("on", _vm.RequestReadReceipt);
        this.FindControl<Button>("SignToggle")!.Classes.Set("on", _vm.IsSigned);
        this.FindControl<Button>("EncryptToggle")!.Classes.Set("on", _vm.IsEncrypted);
        // Only these three options get a chip; signing and encryption are shown only by the tinted
        // buttons.
        this.FindControl<WrapPanel>("OptionChips")!.IsVisible =
            _vm.IsHighPriority || _vm.IsConfidential || _vm.RequestReadReceipt;
    }

    /// <summary>Follow the attachments collection (replacing the collection in the VM must not break the count handler).</summary>
    private void WatchAttachments()
    {
        // The handler is detached from the old collection before it is attached to the new one.
        // This way a replaced collection stops updating the summary, and the handler is never
        // attached twice to the same collection.
        if (_watchedAttachments is not null)
            _watchedAttachments.CollectionChanged -= OnAttachmentsChanged;
        _watchedAttachments = _vm?.Attachments;
        if (_watchedAttachments is not null)
            _watchedAttachments.CollectionChanged += OnAttachmentsChanged;
        UpdateAttachmentSummary();
    }

    private void OnAttachmentsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Dispatcher.UIThread.Post(UpdateAttachmentSummary);
    }

    /// <summary>Under the list: how many files and how big together; a heads-up above ~20 MB.</summary>
    private void UpdateAttachmentSummary()
    {
        if (_vm is null) return;
        // The whole message has to fit — which is smaller than what processing allows.
        long kept = 0;
        foreach (var path in _vm.Attachments)
        {
            // A missing or unreadable file adds nothing to the total, but it still counts in the
            // number of attachments.
            try { var fi = new FileInfo(path); if (fi.Exists) kept += fi.Length; } catch { }
        }

        int count = _vm.Attachments.Count;
        this.FindControl<TextBlock>("AttachmentSummary")!.Text =
            $"{count} {(count == 1 ? "attachment" : "attachments")} · {Conv.FormatBytes(kept)}";
        // This is only a warning; it never blocks sending.
        this.FindControl<TextBlock>("AttachmentWarning")!.IsVisible = kept > LargeTotalBytes;
    }

    /// <summary>Everything that came from outside (picker, drag onto the icon, drop into the editor) goes through the same limits.</summary>
    private void AttachFiles(IEnumerable<string> paths)
    {
        if (_vm is null) return;
        var tooBig = new List<string>();
        foreach (var path in paths)
        {
            // Paths that no longer exist are skipped without a message.
            if (!File.Exists(path)) continue;
            // Oversized files are collected so that a single dialog lists them all.
            if (new FileInfo(path).Length > MaxAttachmentBytes) { tooBig.Add(Path.GetFileName(path)); continue; }
            // The same path is never added twice.
            if (!_vm.Attachments.Contains(path)) _vm.Attachments.Add(path);
        }
        // The dialog is not awaited; the files that fit are already attached.
        if (tooBig.Count > 0) ShowTooBig(string.Join(", ", tooBig), tooBig.Count);
    }

    private void ShowTooBig(string names, int count)
    {
        string verb = count == 1 ? "is" : "are";
        // The mail limit is stated in MB.
        MessageDialog.ShowAsync("File too large",
            $"{names} {verb} over 25 MB. Most mail servers refuse a message that big — share it as a link instead.", owner: this).SafeFireAndForget();
    }

    /// <summary>A file dropped straight into the editor: the page hands us name + base64, we write it to temp and attach it.</summary>
    private void AttachDroppedFromEditor(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // GetFileName drops any directory part of the name sent by the page, so the file lands
            // inside the new directory. Invalid characters are then replaced, and a name left
            // blank falls back to "attachment".
            string name = Path.GetFileName(doc.RootElement.GetProperty("name").GetString() ?? "attachment");
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            if (string.IsNullOrWhiteSpace(name)) name = "attachment";
            // Bad base64 or a missing property throws here and is caught below, so nothing is
            // written or attached.
            byte[] bytes = Convert.FromBase64String(doc.RootElement.GetProperty("data").GetString() ?? string.Empty);

            // A private directory per file, so two dropped files with the same name cannot overwrite each other.
            string dir = Path.Combine(Path.GetTempPath(), "Telnotor", "compose-drop", Guid.NewGuid().ToString("N"));
            // The directory name is a fresh GUID, so each dropped file gets its own folder.
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, bytes);
            // Decoded files go through AttachFiles like any other file, so the size limit and
            // duplicate check apply to the bytes actually written.
            AttachFiles([path]);
        }
        catch (Exception e)
        {
            // Only the exception type is logged, not its message.
            Program.Log("[Compose] dropped file not attached: " + e.GetType().Name);
        }
    }

    private async Task ScheduleSendAsync()
    {
        if (_vm is null) return;
        // The body is read first for the same reason: the scheduled message must contain what is
        // in the editor now.
        _vm.Body = await ReadBodyAsync();
        _vm.ScheduleSendCommand.Execute(null);
    }

    // ------------- editor content -------------

    private void LoadContent(string body)
    {
        // The body may already hold a quoted trail, so it is cleaned before it goes into the editor.
        // A body that is HTML already (a reply's quote, the editor's own content) goes in as it is.
        body ??= string.Empty;
        string html = EmailHtmlSafety.CleanQuotedHtml(HtmlTextHelper.LooksLikeHtml(body) ? body : HtmlTextHelper.PlainTextToHtml(body));
        // The font name goes inside a single-quoted CSS string. Backslashes are doubled before
        // quotes are escaped, because the reverse order would double the backslash that was just
        // added: O'Neil becomes O\'Neil.
        string font = _fontName.Replace("\\", "\\\\").Replace("'", "\\'");
        string doc = $$"""
            <!DOCTYPE html>
            <html>
            <head>
            {{EmailHtmlSafety.EditorPolicyMeta(_bridge.Nonce)}}
            <meta charset='utf-8'/>
            <style>
              html { height: 100%; }
              body { font-family: '{{font}}', -apple-system, 'Helvetica Neue', sans-serif; font-size: 14px; line-height: 1.5;
                     margin: 0; padding: 14px 20px; min-height: calc(100% - 28px); color: #202124; background: #fff; outline: none; }
              blockquote { border-left: 3px solid #E1E5E9; margin: 10px 0; padding-left: 10px; color: #5F6368; }
              p { margin: 0 0 10px 0; }
              img { max-width: 100%; height: auto; }
              a { color: #1A73E8; }
              /* A hint in the empty body, and a drop target while files are dragged over it. */
              body.mx-empty::before { content: 'Write your message…'; color: #9AA0A6; position: absolute; pointer-events: none; }
              body.mx-drag { background: #E8F0FE; box-shadow: inset 0 0 0 2px #1A73E8; }
              body.mx-drag::after { content: 'Drop files to attach'; position: fixed; left: 50%; top: 50%; transform: translate(-50%,-50%);
                                    background: #1A73E8; color: #fff; padding: 10px 18px; border-radius: 20px; font-weight: 600; }
            </style>
            <script nonce="{{_bridge.Nonce}}">
              // Words the user wrote — the quoted trail of a reply/forward is not counted.
              function mxRefresh() {
                var b = document.body;
                b.classList.toggle('mx-empty', b.innerText.trim() === '' && !b.querySelector('img,table'));
                var c = b.cloneNode(true);
                c.querySelectorAll('blockquote').forEach(function (q) { q.remove(); });
                window.mxSend('Words:' + c.innerText.trim().split(/\s+/).filter(Boolean).length);
              }
              document.addEventListener('keydown', function (e) {
                if (!e.isTrusted) return; // real key presses only: script in quoted mail can't send or save
                var cmd = e.metaKey || e.ctrlKey;
                if (cmd && e.key === 'Enter') { e.preventDefault(); window.mxSend('CtrlEnter'); }
                else if (cmd && !e.shiftKey && (e.key === 's' || e.key === 'S')) { e.preventDefault(); window.mxSend('CtrlS'); }
                else if (cmd && !e.shiftKey && (e.key === 'k' || e.key === 'K')) { e.preventDefault(); window.mxSend('CtrlK'); }
                // WKWebView has no Bold/Italic/Underline menu items behind ⌘B/⌘I/⌘U, so the page does them.
                else if (cmd && !e.shiftKey && /^[biu]$/i.test(e.key)) {
                  e.preventDefault();
                  document.execCommand({ b: 'bold', i: 'italic', u: 'underline' }[e.key.toLowerCase()], false, null);
                }
              });
              // Toolbar clicks take focus out of the page; remember the last selection so a command applies to what was
              // selected, not to nothing.
              var mxRange = null;
              document.addEventListener('selectionchange', function () {
                var s = window.getSelection();
                if (s.rangeCount && document.body.contains(s.anchorNode)) mxRange = s.getRangeAt(0).cloneRange();
              });
              window.mxExec = function (command, value) {
                document.body.focus();
                if (mxRange) { var s = window.getSelection(); s.removeAllRanges(); s.addRange(mxRange); }
                document.execCommand(command, false, value);
                mxRefresh();
              };
              var mxTimer = null;
              document.addEventListener('input', function () {
                mxRefresh();
                clearTimeout(mxTimer);
                mxTimer = setTimeout(function () { window.mxSend('TextChanged:' + document.body.innerHTML); }, 400);
              });
              // Dropping a file must never navigate the editor away. Files are read here and handed to the app to attach.
              var mxDepth = 0;
              function mxHasFiles(e) { return e.dataTransfer && Array.prototype.indexOf.call(e.dataTransfer.types, 'Files') >= 0; }
              document.addEventListener('dragenter', function (e) { if (mxHasFiles(e)) { e.preventDefault(); mxDepth++; document.body.classList.add('mx-drag'); } });
              document.addEventListener('dragleave', function (e) { if (mxHasFiles(e) && --mxDepth <= 0) { mxDepth = 0; document.body.classList.remove('mx-drag'); } });
              document.addEventListener('dragover', function (e) { if (mxHasFiles(e)) { e.preventDefault(); e.dataTransfer.dropEffect = 'copy'; } });
              document.addEventListener('drop', function (e) {
                if (!mxHasFiles(e)) return;
                e.preventDefault(); mxDepth = 0; document.body.classList.remove('mx-drag');
                Array.prototype.forEach.call(e.dataTransfer.files, function (f) {
                  if (f.size > {{MaxAttachmentBytes}}) { window.mxSend('DropTooBig:' + f.name); return; }
                  var r = new FileReader();
                  r.onload = function () { var s = r.result; window.mxSend('Drop:' + JSON.stringify({ name: f.name, data: s.substring(s.indexOf(',') + 1) })); };
                  r.readAsDataURL(f);
                });
              });
              document.addEventListener('DOMContentLoaded', mxRefresh);
            </script>
            </head>
            <body contenteditable='true' spellcheck='true'>{{html}}</body>
            </html>
            """;
        // The whole document is reloaded, replacing all editor content, each time Body changes.
        _bridge.Load(doc);
    }

    private void OnPageMessage(string message)
    {
        // Page messages are handled on the UI thread, because each branch touches controls or the
        // view model.
        Dispatcher.UIThread.Post(async () =>
        {
            if (message == "CtrlEnter") { await SendAsync(); return; }
            if (message == "CtrlS") { await SaveDraftAsync(); return; }
            if (message == "CtrlK") { await InsertLinkAsync(); return; }
            // "Words:" is 6 characters long, so the count starts at index 6. A non-numeric tail
            // falls through and is ignored.
            if (message.StartsWith("Words:", StringComparison.Ordinal)
                && int.TryParse(message.AsSpan(6), out int words))
            {
                this.FindControl<TextBlock>("WordCountText")!.Text = words switch
                {
                    0 => string.Empty,
                    1 => "1 word",
                    _ => $"{words:N0} words"
                };
                return;
            }
            // "DropTooBig:" is 11 characters; the rest is the file name. The dialog counts it as
            // one file.
            if (message.StartsWith("DropTooBig:", StringComparison.Ordinal)) { ShowTooBig(message.Substring(11), 1); return; }
            // "Drop:" is 5 characters; the rest is the JSON holding the name and the base64 data.
            if (message.StartsWith("Drop:", StringComparison.Ordinal)) { AttachDroppedFromEditor(message.Substring(5)); return; }
            // "TextChanged:" is 12 characters. The page sends it at most once per 400 ms pause in
            // typing.
            if (message.StartsWith("TextChanged:", StringComparison.Ordinal) && _vm is not null)
                _vm.HandleDraftTextChanged(message.Substring(12)).SafeFireAndForget();
        });
    }

    private async void Exec(string command, string? value = null)
    {
        // The value is JSON-serialized so quotes and backslashes in it become a valid JS string
        // literal, and a missing value becomes JS null. The command name itself is placed inside
        // single quotes as it stands.
        string arg = value is null ? "null" : JsonSerializer.Serialize(value);
        _web.Focus(); // keep the key focus on the editor, so ⌘S/⌘Enter keep working
        try { await _web.InvokeScript($"window.mxExec('{command}', {arg});"); }
        catch (Exception e) { Program.Log("[Compose] " + command + " failed: " + e.GetType().Name); }
    }

    /// <summary>
    /// <c>innerHTML</c> with no attributes is usually a JSON string, but WKWebView throws for some
    /// documents — then we keep what the VM already has.
    /// </summary>
    private async Task<string> ReadBodyAsync()
    {
        try
        {
            string json = await _web.InvokeScript("document.body.innerHTML");
            // An empty result or a literal "null" means there is no body, which is read as empty
            // text.
            if (string.IsNullOrEmpty(json) || json == "null") return string.Empty;
            // The script result is usually a JSON-encoded string, so a leading quote means it has
            // to be unescaped. Anything else is used as it came.
            return json.StartsWith('"') ? JsonSerializer.Deserialize<string>(json) ?? string.Empty : json;
        }
        catch (Exception e)
        {
            Program.Log("[Compose] reading the body failed: " + e.GetType().Name);
            // If the script call fails, the body the view model already holds is kept, so a send
            // or save does not go out with an empty body.
            return _vm?.Body ?? string.Empty;
        }
    }

    private async Task SendAsync()
    {
        // IsSending stops a second Ctrl+Enter from starting another send while one is running.
        if (_vm is null || _vm.IsSending) return;
        // The editor content is copied into the view model before the command runs, so the message
        // holds the latest edits and not the last debounced text.
        _vm.Body = await ReadBodyAsync();
        if (_vm.SendEmailCommand.CanExecute(null)) _vm.SendEmailCommand.Execute(null);
    }

    private async Task SaveDraftAsync()
    {
        if (_vm is null) return;
        // The draft is saved from the live editor content, not from the debounced text.
        _vm.Body = await ReadBodyAsync();
        _vm.SaveDraftCommand.Execute(null);
    }

    /// <summary>Contact lists for compose: "insert" — add a list and close, or just pick a single address.</summary>
    private async Task ShowContactListsAsync()
    {
        // Also in compose: the header button only shows on settled message views, and a list has to be
        // reachable from the moment a window opens.
        if (_vm is null) return;
        var lists = DesktopServices.Services.GetService<ContactListsService>(); if (lists is null) return;
        var manager = new ContactListsViewModel(lists);
        // The view model is captured now, so the handler adds to this window's model even if _vm
        // changes while the dialog is open.
        var compose = _vm;
        manager.Picked += (list, line) =>
        {
            compose.AddContactList(list, line);
            if (line == AddressLine.Cc) ShowRow("Cc", focus: false);
            if (line == AddressLine.Bcc) ShowRow("Bcc", focus: false);
        };
        await new ContactListsWindow(manager).ShowDialog(this);
    }

    private async Task ShowTemplatesAsync()
    {
        if (_vm is null) return;
        var templates = DesktopServices.Services.GetService<ReplyTemplatesService>(); if (templates is null) return;
        var vm = new ReplyTemplatesViewModel(templates);
        // Captured for the same reason as in ShowContactListsAsync.
        var compose = _vm;
        vm.Picked += t => compose.InsertTemplate(t, templates.MyName, templates.Company);
        await new ReplyTemplatesWindow(vm).ShowDialog(this);
    }

    /// <summary>An optional draft aid: off until the user clicks; the result is pasted after their own words and counts as a server call.</summary>
    private async Task RunAiAsync(Func<ComposeViewModel, System.Windows.Input.ICommand> command)
    {
        if (_vm is null) return;
        // The current editor body is handed to the view model before the command's CanExecute is
        // checked.
        _vm.PrepareBodyForAi(await ReadBodyAsync());
        var cmd = command(_vm);
        if (cmd.CanExecute(null)) cmd.Execute(null);
    }

    private async Task InsertLinkAsync()
    {
        string? url = await MessageDialog.AskTextAsync("Insert link", "Web address", "https://");
        if (string.IsNullOrWhiteSpace(url) || url == "https://") return;
        Exec("createLink", url.Trim());
    }

    /// <summary>Picks a picture and puts it into the body as a data URI.</summary>
    private async Task InsertImageAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Insert picture",
            AllowMultiple = false,
            FileTypeFilter = [FilePickerFileTypes.ImageAll]
        });
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is null) return;
        byte[] bytes = await File.ReadAllBytesAsync(path);
        // Any other extension is labelled image/jpeg.
        string mime = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            _ => "image/jpeg"
        };
        // Base64 makes the picture about a third larger inside the body: a 3 MB file becomes about
        // 4 MB of text.
        Exec("insertHTML", $"<img src=\"data:{mime};base64,{Convert.ToBase64String(bytes)}\" style=\"max-width:100%;\" />");
    }

    /// <summary>Picks the files and adds them to the compose model (the same way as with drag-and-drop).</summary>
    private async Task AttachAsync()
    {
        if (_vm is null) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select files to attach",
            AllowMultiple = true
        });
        // Picked items with no local path are dropped before the limits are checked.
        AttachFiles(files.Select(f => f.TryGetLocalPath()).Where(p => p is not null)!);
    }

    /// <summary>Autocomplete from contacts: suggestions after 1 character, insert the address of the selected contact.</summary>
    private void SetUpSuggestions(AutoCompleteBox box,
                                  Func<ComposeViewModel, Task<List<Contact>>> suggestions,
                                  Func<string, Contact, string> pick)
    {
        box.MinimumPrefixLength = 1;
        // The model's line is never rewritten here: the box shows the line a highlighted suggestion gives,
        // keeps it when it is chosen (its binding carries it to the model) and gives back the typed text on Escape.
        box.AsyncPopulator = async (_, ct) =>
        {
            // A new keystroke cancels this delay, so contacts are only queried after a 250 ms
            // pause in typing.
            await Task.Delay(250, ct);
            return _vm is null ? [] : (await suggestions(_vm)).Cast<object>().ToList();
        };
        box.ItemSelector = (typed, item) =>
        {
            // When the item is not a contact, the typed text is returned unchanged.
            if (_vm is null || item is not Contact contact) return box.Text ?? string.Empty;
            // The whole line is replaced with the line the contact gives from the text as typed.
            return pick(typed ?? string.Empty, contact);
        };
    }
}
