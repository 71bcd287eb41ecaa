/*
 * Supplies shared brushes and small control factories for the desktop views. The brushes are
 * created once when the class initializes and are shared by all users, while each Accent call
 * builds a new Button.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace AlveNix.Desktop.Views;

/// <summary>Shared brand colours and small UI helpers.</summary>
internal static class Brand
{
    /// <summary>
    /// Color.Parse throws on a malformed hex string, which would fail the class initialization.
    /// </summary>
    public static readonly IBrush Primary   = new SolidColorBrush(Color.Parse("#673AB7"));
    public static readonly IBrush Muted     = new SolidColorBrush(Color.Parse("#5F6368"));
    public static readonly IBrush Error     = new SolidColorBrush(Color.Parse("#C62828"));
    public static readonly IBrush ErrorBack = new SolidColorBrush(Color.Parse("#FFEBEE"));

    /// <summary>The app logo (Assets/iconpng.png), if available.</summary>
    public static Bitmap? Logo()
    {
        // Any exception while opening or decoding the packaged image yields null, so callers must
        // handle a missing logo.
        try { return new Bitmap(AssetLoader.Open(new Uri("avares://AlveNix.Desktop/Assets/iconpng.png"))); }
        catch { return null; }
    }

    /// <summary>A full-width accent button with a uniform height.</summary>
    public static Button Accent(string text) => new()
    {
        Content = text,
        Height = 44,
        FontSize = 15,
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        Classes = { "accent" },
    };
}
