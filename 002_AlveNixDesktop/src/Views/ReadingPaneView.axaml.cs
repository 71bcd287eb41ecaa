using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AlveNix.Core.Helper;
using AlveNix.Core.ViewModels;

namespace AlveNix.Desktop.Views;

public partial class ReadingPaneView : UserControl
{
    // Renders the message body through NativeWebView, prefixed with the
    // reading policy from EmailHtmlSafety.
    private ReadingPaneViewModel? _vm;
    private global::Avalonia.Controls.NativeWebView? _web;
    private string? _shown;

    // Base URI the message body is loaded under.
    private static readonly Uri BodyBase = new("https://mail.telnotor.local/message.html");

    public ReadingPaneView()
    {
        InitializeComponent();
        // The lists' item templates are built in code (ReadingPaneView.Templates.axaml.cs, ReadingPaneView.ItemTemplates.axaml.cs).
        CategoryList.ItemTemplate = new FuncDataTemplate<object>((_, _) => ItemTemplates.BuildCategoryButton());
        ActionList.ItemsPanel = new FuncTemplate<Panel?>(ItemTemplates.BuildActionsPanel);
        ActionList.ItemTemplate = new FuncDataTemplate<object>((_, _) => ItemTemplates.BuildActionButton());
        DraftList.ItemsPanel = new FuncTemplate<Panel?>(ItemTemplates.BuildDraftsPanel);
        DraftList.ItemTemplate = new FuncDataTemplate<object>((_, _) => ItemTemplates.BuildDraftCard());
        AttachmentList.ItemsPanel = CreateAttachmentsPanelTemplate();
        AttachmentList.ItemTemplate = CreateAttachmentTemplate();
        AttachedToVisualTree += (_, _) => EnsureWebView();
    }

    /// <summary>
    /// Creates the NativeWebView on first attach. Later attaches keep the
    /// existing view.
    /// </summary>
    private void EnsureWebView()
    {
        if (_web is not null) return;

        _web = new global::Avalonia.Controls.NativeWebView();
        // Intercept navigation to open links in the OS browser;
        // about:blank / the body base navigation stay in-place.
        _web.NavigationStarted += (_, e) =>
        {
            var uri = e.Request;
            if (uri is null || uri == BodyBase ||
                (uri.Scheme == "about" && uri.AbsoluteUri.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase)))
                return;
            // Same page reloaded, not a user link — let it navigate.
            if (uri.Scheme == BodyBase.Scheme && uri.Host == BodyBase.Host && uri.AbsolutePath == BodyBase.AbsolutePath)
                return;
            // Every other navigation is cancelled. Schemes other than http, https and mailto are
            // dropped silently, with nothing launched.
            e.Cancel = true;
            if (uri.Scheme is "http" or "https" or "mailto")
            {
                // UseShellExecute is required so the URI goes to the OS default handler rather
                // than being run as an executable path.
                try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
                catch (Exception ex) { Program.Log($"[ReadingPane] could not open a link: {ex.GetType().Name}"); }
            }
        };
        BodyHost.Child = _web;

        // If the data context was already a view model before the first
        // attach, render now.
        Show(_vm?.DisplayHtml);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_vm is not null)
        {
            // Detach from the previous view model first, so its later changes or print requests
            // don't drive this view.
            _vm.PropertyChanged -= OnVmChanged;
            _vm.RequestPrint -= OnRequestPrint;
        }

        _vm = DataContext as ReadingPaneViewModel;
        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmChanged;
            _vm.RequestPrint += OnRequestPrint;
        }
        // Runs on every context change, including to null. Before the first attach it returns
        // early and EnsureWebView renders later.
        Show(_vm?.DisplayHtml);
    }

    /// <summary>
    /// Triggers the platform print dialog for the rendered message body
    /// via <c>NativeWebView.ShowPrintUI</c>, posted to the UI thread.
    /// </summary>
    private void OnRequestPrint() => Dispatcher.UIThread.Post(() =>
    {
        // Before the first attach the web view doesn't exist yet, so printing does nothing.
        try { _web?.ShowPrintUI(); }
        catch (Exception ex) { Program.Log($"[ReadingPane] print failed: {ex.GetType().Name}"); }
    });

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // IsBodyLoading can flip without DisplayHtml changing - refresh
        // the visible state there too.
        if (e.PropertyName is nameof(ReadingPaneViewModel.DisplayHtml)
                           or nameof(ReadingPaneViewModel.IsBodyLoading))
            Dispatcher.UIThread.Post(() => Show(_vm?.DisplayHtml));
    }

    private void Show(string? html)
    {
        if (_web is null) return;
        // Hide the view while the body is still loading.
        _web.IsVisible = _vm is { IsBodyLoading: false };

        // A null body renders an empty document, so the previous message never stays on screen.
        html ??= "<html><body></body></html>";
        // Dedupe runs after the visibility update, so an IsBodyLoading flip with unchanged HTML
        // still shows or hides the view without reloading it.
        if (html == _shown) return; // avoid reloading on unrelated changes
        _shown = html;
        // Prefix the reading policy and a light colour scheme to the body.
        try
        {
            _web.NavigateToString(EmailHtmlSafety.ReadingPolicyMeta +
                "<meta name=\"color-scheme\" content=\"light\">" +
                "<style>html{background:#fff;color:#202124}</style>" +
                html, BodyBase);
        }
        catch (Exception ex)
        {
            Program.Log($"[ReadingPane] body render failed: {ex.GetType().Name}");
        }
    }
}
