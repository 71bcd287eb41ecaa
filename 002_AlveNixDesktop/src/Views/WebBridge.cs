using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using AlveNix.Core.Helper;

namespace AlveNix.Desktop.Views;

/// <summary>
/// Connects the page shown in a WebView to .NET. The page calls window.mxSend; when the
/// host provides invokeCSharpAction the message goes there, otherwise it is queued in
/// window.__mxOutbox, which a timer drains and hands to the message callback.
/// </summary>
public sealed class WebBridge : IDisposable
{
    /// <summary>
    /// The page's half of the bridge. It is inserted into the page's head, so the outbox
    /// array exists before any other page script runs.
    /// </summary>
    public const string Script = """
        <script>
        (function () {
          window.__mxOutbox = [];
          window.mxSend = function (m) {
            var s = (typeof m === 'string') ? m : JSON.stringify(m);
            try {
              if (typeof window.invokeCSharpAction === 'function') { window.invokeCSharpAction(s); return; }
              if (window.external && typeof window.external.invokeCSharpAction === 'function') { window.external.invokeCSharpAction(s); return; }
            } catch (e) { }
            window.__mxOutbox.push(s);
          };
        })();
        </script>
        """;

    private static readonly Uri PageUri = new("https://app.example/page.html");

    private readonly NativeWebView _web;
    private readonly Action<string> _onMessage;

    // The timer can tick while the previous eval is still awaiting; _draining keeps two
    // drains from running at once.
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private bool _draining;

    /// <summary>
    /// Lets the navigation started by Load through the gate in OnNavigationStarted;
    /// every other navigation is cancelled.
    /// </summary>
    private bool _allowNextNavigation;

    /// <summary>
    /// The CSP nonce given to the bridge script.
    /// </summary>
    public string Nonce { get; } = EmailHtmlSafety.NewNonce();

    public WebBridge(NativeWebView web, Action<string> onMessage)
    {
        _web = web;
        _onMessage = onMessage;
        _web.WebMessageReceived += (_, e) => _onMessage(e.Body ?? string.Empty);
        _web.NavigationStarted += OnNavigationStarted;
        _timer.Tick += async (_, _) => await DrainAsync();
    }

    // The view hosts arbitrary email HTML. Apart from the page Load asks for, every
    // navigation is cancelled; http(s) links are opened in the system browser instead.
    private void OnNavigationStarted(object? sender, WebViewNavigationStartingEventArgs e)
    {
        // A null request, the page's own base address or an about: address counts as the load's
        // own navigation; the flag is cleared so only one navigation passes.
        if (_allowNextNavigation &&
            (e.Request == null || e.Request == PageUri || e.Request.Scheme == "about"))
        {
            _allowNextNavigation = false;
            return;
        }
        // Everything else is cancelled, including links the message HTML follows, so the view
        // never leaves the loaded message.
        e.Cancel = true;
        var uri = e.Request;
        if (uri?.Scheme is "http" or "https")
        {
            try
            {
                // Shell execute hands the address to the system's default browser.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Program.Log("[WebBridge] could not open a link: " + ex.GetType().Name);
            }
        }
    }

    public void Load(string html)
    {
        // The bridge script goes into the html's <head>, so it runs before the message's own scripts.
        var at = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
        // The nonce lets the bridge script run under a page CSP that requires one.
        var script = Script.Replace("<script>", $"<script nonce=\"{Nonce}\">");
        // With no head tag the script is put in front of the whole document so it still runs
        // first.
        html = at >= 0 ? html.Insert(at + "<head>".Length, script) : script + html;

        // Set just before navigating so OnNavigationStarted admits this load only.
        _allowNextNavigation = true;
        _web.NavigateToString(html, PageUri);
        _timer.Start();
    }

    private async Task DrainAsync()
    {
        // A tick arriving while an earlier drain is still awaiting the script result is skipped
        // rather than queued.
        if (_draining)
        {
            return;
        }
        _draining = true;
        try
        {
            // splice(0) empties the outbox in the same evaluation that reads it, so each message
            // is delivered once.
            var json = await _web.InvokeScript(
                "JSON.stringify((window.__mxOutbox || []).splice(0))");
            if (string.IsNullOrEmpty(json) || json == "[]" || json == "null")
            {
                return;
            }
            // The result may come back wrapped as a JSON string literal; unwrap it first.
            if (json.StartsWith('"'))
            {
                // A null string literal falls back to an empty list.
                json = JsonSerializer.Deserialize<string>(json) ?? "[]";
            }
            var messages = JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
            foreach (var message in messages)
            {
                _onMessage(message);
            }
        }
        catch (Exception ex)
        {
            // Evaluation can fail while a navigation is replacing the page. The timer tries again.
            Program.Log("[WebBridge] outbox read failed: " + ex.Message);
        }
        finally
        {
            _draining = false;
        }
    }

    public void Dispose() => _timer.Stop();
}
