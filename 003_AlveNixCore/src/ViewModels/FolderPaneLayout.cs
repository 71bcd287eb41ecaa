using System;
using System.IO;
using System.Text.Json;
using System.Windows.Input;
using AlveNix.Core.AppData;
using AlveNix.Core.Helper;

namespace AlveNix.Core.ViewModels;

/// <summary>
/// Width and collapsed state of the mail folder pane (left column). Animation lives in the view.
/// Persisted to layout.json in the app's local data folder.
/// </summary>
public sealed class FolderPaneLayout : ViewModelBase
{
    public const double MinWidth = 170;
    public const double MaxWidth = 480;
    /// <summary>Default expanded width.</summary>
    public const double DefaultWidth = 220;
    /// <summary>Collapsed rail width (toggle + branding).</summary>
    public const double RailWidth = 52;

    private readonly string? _file;
    private double _width = DefaultWidth;
    private bool _isCollapsed;

    public FolderPaneLayout(string? file = null)
    {
        // A null path means no local app data folder was found; the layout then stays in memory
        // and Save does nothing.
        _file = file ?? DefaultFile();
        try
        {
            if (_file is not null && File.Exists(_file))
            {
                var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_file));
                if (stored is not null)
                {
                    // A stored width outside 170..480 is pulled back into range, and NaN or
                    // infinity falls back to 220.
                    _width = Clamp(stored.Width);
                    _isCollapsed = stored.Collapsed;
                }
            }
        }
        catch (Exception)
        {
            // corrupt file -> defaults
        }

        ToggleCommand = new RelayCommand(_ => Toggle());
    }

    public double Width
    {
        get => _width;
        set
        {
            var v = Clamp(value);
            // Sub-half-pixel changes are ignored so a splitter drag does not raise change events
            // for every tiny jitter; width changes are not saved here, only on Save or a collapse
            // toggle.
            if (Math.Abs(v - _width) < 0.5) return;
            _width = v;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ColumnWidth));
        }
    }

    public bool IsCollapsed
    {
        get => _isCollapsed;
        set
        {
            if (_isCollapsed == value) return;
            _isCollapsed = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsExpanded));
            OnPropertyChanged(nameof(ColumnWidth));
            OnPropertyChanged(nameof(ToggleTip));
            Save();
        }
    }

    public bool IsExpanded => !_isCollapsed;

    /// <summary>Shell column width: full width when open, thin rail when collapsed.</summary>
    public double ColumnWidth => _isCollapsed ? RailWidth : _width;

    public string ToggleTip => _isCollapsed ? "Show folders" : "Minimise folders";

    public ICommand ToggleCommand { get; }

    public void Toggle() => IsCollapsed = !IsCollapsed;

    /// <summary>
    /// Applied from a drag on the splitter. When collapsed, dragging right expands the pane.
    /// </summary>
    public void ResizeBy(double delta)
    {
        if (_isCollapsed)
        {
            // While collapsed, only a rightward drag of more than 20 pixels reopens the pane;
            // smaller drags and leftward drags are ignored.
            if (delta > 20)
            {
                // The pane reopens at the minimum width rather than the width it had before
                // collapsing.
                _width = Clamp(MinWidth);
                // The width is set before IsCollapsed so the ColumnWidth change raised by the
                // setter, and its Save, already see the new width.
                IsCollapsed = false;
            }

            return;
        }

        Width = _width + delta;
    }

    /// <summary>Write the current width and collapsed state to disk.</summary>
    public void Save()
    {
        if (_file is null) return;
        try
        {
            // GetDirectoryName is not null here because the path always has a folder part, either
            // the caller's or the app data one.
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(new Stored { Width = _width, Collapsed = _isCollapsed }));
        }
        catch (Exception)
        {
            // best-effort
        }
    }

    private static double Clamp(double w)
    {
        // Non-finite input would pass through Math.Clamp as NaN, so it is mapped to the default
        // width first.
        if (!double.IsFinite(w)) return DefaultWidth;
        return Math.Clamp(w, MinWidth, MaxWidth);
    }

    private static string? DefaultFile()
    {
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, AppBranding.LocalFolderName, "layout.json");
    }

    private sealed class Stored
    {
        public double Width { get; set; } = DefaultWidth;
        public bool Collapsed { get; set; }
    }
}
