using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SyvaNix.ViewModels;

namespace SyvaNix.Views
{
    /// <summary>
    /// The main window. Its layout is in MainView.xaml; the code here does what bindings can't: it
    /// passes the folder picked in the tree to the folder list, and renders the open message's HTML
    /// body in a WebView2 with scripts off, handing any link the user clicks to the system browser.
    /// </summary>
    public partial class MainView : Window
    {
        private WebView2? _bodyView;
        private ReadingPaneViewModel? _readingPane;

        public MainView()
        {
            InitializeComponent();
        }

        private MainViewModel? ViewModel => DataContext as MainViewModel;

        private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Account rows only group folders; picking one changes nothing.
            if (e.NewValue is Folder folder && ViewModel?.FolderListVM is { } folders)
            {
                folders.SelectedFolder = folder;
            }
        }

        private async void MessageBody_Loaded(object sender, RoutedEventArgs e)
        {
            var view = (WebView2)sender;
            _bodyView = view;
            Watch(ViewModel?.ReadingPaneVM);

            try
            {
                var environment = await Helpers.WebView2Factory.GetSharedEnvironmentAsync();
                await view.EnsureCoreWebView2Async(environment);
            }
            catch (Exception ex)
            {
                AppServices.Services?.GetService<ILoggerService>()?.LogError("WebView2 for the reading pane could not start", ex);
                return;
            }

            // The view may have been unloaded while the runtime started.
            if (_bodyView != view) return;

            var settings = view.CoreWebView2.Settings;
            // Mail is untrusted content: no scripts, no dialogs, no dev tools.
            settings.IsScriptEnabled = false;
            settings.AreDefaultScriptDialogsEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            view.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
            view.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;

            ShowBody();
        }

        private void MessageBody_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_bodyView == sender)
            {
                if (_bodyView.CoreWebView2 != null)
                {
                    _bodyView.CoreWebView2.NavigationStarting -= CoreWebView2_NavigationStarting;
                    _bodyView.CoreWebView2.NewWindowRequested -= CoreWebView2_NewWindowRequested;
                }
                _bodyView = null;
                Watch(null);
            }
        }

        private void Watch(ReadingPaneViewModel? readingPane)
        {
            if (_readingPane == readingPane) return;
            if (_readingPane != null) _readingPane.PropertyChanged -= ReadingPane_PropertyChanged;
            _readingPane = readingPane;
            if (_readingPane != null) _readingPane.PropertyChanged += ReadingPane_PropertyChanged;
        }

        private void ReadingPane_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The body arrives after the message is shown, so both changes re-render.
            if (e.PropertyName is nameof(ReadingPaneViewModel.DisplayedEmail) or nameof(ReadingPaneViewModel.IsBodyLoading))
            {
                Dispatcher.InvokeAsync(ShowBody);
            }
        }

        private void ShowBody()
        {
            var core = _bodyView?.CoreWebView2;
            if (core == null) return;

            var email = _readingPane?.DisplayedEmail;
            var body = email?.Body ?? string.Empty;
            // A plain-text body keeps its line breaks.
            if (!body.TrimStart().StartsWith("<", StringComparison.Ordinal))
            {
                body = "<pre style=\"white-space:pre-wrap;font-family:Segoe UI,sans-serif\">"
                       + System.Net.WebUtility.HtmlEncode(body) + "</pre>";
            }
            core.NavigateToString(body);
        }

        /// <summary>
        /// Only the body set by NavigateToString loads here; a link the user follows opens in the
        /// system browser instead.
        /// </summary>
        private void CoreWebView2_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (e.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                || e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            e.Cancel = true;
            if (e.IsUserInitiated) OpenExternally(e.Uri);
        }

        private void CoreWebView2_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            if (e.IsUserInitiated) OpenExternally(e.Uri);
        }

        private static void OpenExternally(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)) return;
            if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeMailto) return;

            var links = AppServices.Services?.GetService<ILinkService>();
            _ = links?.OpenAsync(parsed.AbsoluteUri);
        }
    }
}
