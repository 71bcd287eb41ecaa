/*
 * Opens the app's secondary windows and tracks which compose sessions are open. Compose sessions
 * sit in a list ordered by activation, so ActiveComposer reports the most recently focused one,
 * and closing a window drops its session. Folder filing and signature editing open as dialogs
 * owned by MacPaths.MainWindow when it is visible, otherwise as ordinary windows. Theme changes go
 * to the registered IThemeService, either by name or as a mapped AppTheme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using AlveNix.Core.Interfaces;
using AlveNix.Core.ViewModels;
using AlveNix.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace AlveNix.Desktop.Views;

/// <summary>
/// Thin factory for the app's satellite windows (compose, message viewer, folder
/// filing, signature editor). Each takes its ViewModel as DataContext or through
/// its constructor.
/// </summary>
public static class HostWindows
{
    // active compose sessions is used to track any windows that are open.
    private static readonly List<ComposeViewModel> OpenComposeWindows = [];

    /// <summary>The topmost compose window's session, or null if none is open.</summary>
    public static ComposeViewModel? ActiveComposer => OpenComposeWindows.LastOrDefault();

    public static void ShowCompose(ComposeViewModel composer)
    {
        var window = new ComposeWindow { DataContext = composer };
        // Adding the session before Show lets ActiveComposer see it even before the first
        // Activated event.
        OpenComposeWindows.Add(composer);
        window.Activated += (_, _) =>
        {
            // Remove then Add moves this session to the end; e.g. with [A, B] and A's window
            // focused, the list becomes [B, A] and ActiveComposer returns A.
            OpenComposeWindows.Remove(composer);
            OpenComposeWindows.Add(composer);
        };
        // Without this, ActiveComposer could return a session whose window is gone.
        window.Closed += (_, _) => OpenComposeWindows.Remove(composer);
        window.Show();
    }

    public static void ShowMessageViewer(MessageViewerViewModel vm) =>
        new MessageViewerWindow { DataContext = vm }.Show();

    public static void ShowVault(AlveNix.Core.Records.VaultGridViewModel vm, Action closed)
    {
        var window = new Window { Title = "Vault", Width = 1200, Height = 760, Content = new VaultGridView { DataContext = vm } };
        window.Closed += (_, _) => closed();
        window.Show();
    }

    public static void ShowFolderFiling(AlveNix.Core.Models.Folder folder)
    {
        var services = DesktopServices.Services;
        var filing = services.GetService<AlveNix.Core.Records.FilingService>();
        var session = services.GetService<AlveNix.Core.Records.RecordsSession>();
        // Missing services or an empty folder path make this a silent no-op.
        if (filing == null || session == null || string.IsNullOrEmpty(folder.Path))
            return;
        var vm = new AlveNix.Core.Records.FolderFilingViewModel(
            filing, session, folder.AccountId, folder.Path, folder.Name);
        var window = new FolderFilingWindow(vm);
        var parent = MacPaths.MainWindow;
        // A dialog needs a visible owner, so otherwise it falls back to a modeless window.
        if (parent != null && parent.IsVisible)
            window.ShowDialog(parent);
        else
            window.Show();
    }

    public static void ShowSignatureEditor(SignatureEditorViewModel vm)
    {
        var window = new SignatureEditorWindow { DataContext = vm };
        // The view model closes its window through this event without holding a reference to it.
        vm.RequestClose += () => window.Close();
        var parent = MacPaths.MainWindow;
        if (parent != null && parent.IsVisible)
            window.ShowDialog(parent);
        else
            window.Show();
    }
    
    /// <summary>
    /// A name in MacThemes is applied by name only if the registered IThemeService is an
    /// AvaloniaThemeService; otherwise it falls through to the enum mapping. GetRequiredService
    /// throws if none is registered.
    /// </summary>
    public static void ApplyTheme(string themeName, bool isDark)
    {
        // macOS family: applied by name through the Avalonia theme service.
        if (Array.IndexOf(AlveNix.Desktop.Services.AvaloniaThemeService.MacThemes, themeName) >= 0
            && DesktopServices.Services.GetRequiredService<IThemeService>() is AlveNix.Desktop.Services.AvaloniaThemeService macTheme)
        {
            macTheme.ApplyNamed(themeName);
            return;
        }

        // the original Core AppThemes.
        var appTheme = AlveNix.Core.enums.AppTheme.Light;
        // Names outside these cases keep the Light default; e.g. "Forest" gives AppTheme.Forest.
        switch (themeName)
        {
            case "Dark":   appTheme = AlveNix.Core.enums.AppTheme.Dark; break;
            case "Ocean":  appTheme = AlveNix.Core.enums.AppTheme.Ocean; break;
            case "Forest": appTheme = AlveNix.Core.enums.AppTheme.Forest; break;
            case "Sunset": appTheme = AlveNix.Core.enums.AppTheme.Sunset; break;
        }
        DesktopServices.Services.GetRequiredService<IThemeService>().ApplyTheme(appTheme);
    }
}
