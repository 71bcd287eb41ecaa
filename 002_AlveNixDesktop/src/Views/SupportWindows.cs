/*
 * Opens the report window and the "my reports" window, and builds a Help menu whose items all
 * route through Open. Each window lives in a static field that is cleared when it closes, so a
 * repeat request activates the open window instead of creating another. Both resolve
 * SupportService from DesktopServices and silently do nothing when it is missing.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using AlveNix.Core.Support;
using AlveNix.Desktop.Services;

namespace AlveNix.Desktop.Views;

public static class SupportWindows
{
    private static ReportProblemWindow? _report;
    private static MyReportsWindow? _mine;

    public static void Open(string what)
    {
        // "mine" selects the reports list; any other tag, e.g. "suggestion", becomes the report
        // type, and null falls back to "problem".
        if (what == "mine") { OpenMyReports(); return; }
        OpenReport(what ?? "problem");
    }

    public static void OpenReport(string type, bool? attachLogs = null)
    {
        if (_report is { IsVisible: true } r)
        {
            // An open report window takes the new type only while its view model has IsEditing
            // set; otherwise it is just brought forward.
            if (r.DataContext is ReportProblemViewModel vm && vm.IsEditing) vm.Type = type;
            r.Activate();
            return;
        }

        if (DesktopServices.Services?.GetService(typeof(SupportService)) is not SupportService svc) return;
        var owner = MainWindow();
        _report = new ReportProblemWindow(new ReportProblemViewModel(svc, type, attachLogs), owner);
        _report.Closed += (_, _) => _report = null;
        if (owner != null) _report.Show(owner); else _report.Show();
    }

    public static void OpenMyReports()
    {
        if (_mine is { IsVisible: true } mw) { mw.Activate(); return; }
        if (DesktopServices.Services?.GetService(typeof(SupportService)) is not SupportService svc) return;
        var owner = MainWindow();
        _mine = new MyReportsWindow(new MyReportsViewModel(svc));
        _mine.Closed += (_, _) => _mine = null;
        if (owner != null) _mine.Show(owner); else _mine.Show();
    }

    public static NativeMenuItem BuildHelpMenu()
    {
        var menu = new NativeMenu();
        menu.Add(Item("Report a problem…", "problem"));
        menu.Add(Item("Suggest an idea…", "suggestion"));
        menu.Add(Item("Request a change…", "change"));
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(Item("My reports", "mine"));
        return new NativeMenuItem("Help") { Menu = menu };
    }

    /// <summary>
    /// Yields the main window only while it is visible, else null, in which case callers show their
    /// window unowned.
    /// </summary>
    private static Window? MainWindow() =>
        (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow is { IsVisible: true } mw ? mw : null;

    internal static NativeMenuItem Item(string header, string what)
    {
        var item = new NativeMenuItem(header);
        item.Click += (_, _) => Open(what);
        return item;
    }
}
