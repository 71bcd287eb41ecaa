// Stand-in for MaterialDesignThemes.Wpf's Theme: the base colours of the Material Design palette
// (paper, body text, dividers...) that PaletteHelper reads from and writes to the application resources.
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public class Theme
{
    public Color Background { get; set; }
    public Color Paper { get; set; }
    public Color CardBackground { get; set; }
    public Color Body { get; set; }
    public Color BodyLight { get; set; }
    public Color Divider { get; set; }
    public Color ToolBarBackground { get; set; }

    /// <summary>The base palette the colours above were last taken from.</summary>
    public BaseTheme BaseTheme { get; internal set; } = BaseTheme.Inherit;
}

public static class ThemeExtensions
{
    /// <summary>
    /// Replaces the theme's base colours with the light or dark Material Design set. Inherit follows the
    /// Windows app mode (light unless the user chose dark apps).
    /// </summary>
    public static void SetBaseTheme(this Theme theme, BaseTheme baseTheme)
    {
        var resolved = baseTheme == BaseTheme.Inherit ? WindowsAppsTheme() : baseTheme;
        if (resolved == BaseTheme.Dark)
        {
            theme.Background = Color.FromRgb(0x30, 0x30, 0x30);
            theme.Paper = Color.FromRgb(0x42, 0x42, 0x42);
            theme.CardBackground = Color.FromRgb(0x42, 0x42, 0x42);
            theme.Body = Color.FromArgb(0xDD, 0xFF, 0xFF, 0xFF);
            theme.BodyLight = Color.FromArgb(0x89, 0xFF, 0xFF, 0xFF);
            theme.Divider = Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF);
            theme.ToolBarBackground = Color.FromRgb(0x21, 0x21, 0x21);
        }
        else
        {
            theme.Background = Color.FromRgb(0xFA, 0xFA, 0xFA);
            theme.Paper = Color.FromRgb(0xFF, 0xFF, 0xFF);
            theme.CardBackground = Color.FromRgb(0xFF, 0xFF, 0xFF);
            theme.Body = Color.FromArgb(0xDD, 0x00, 0x00, 0x00);
            theme.BodyLight = Color.FromArgb(0x89, 0x00, 0x00, 0x00);
            theme.Divider = Color.FromArgb(0x1F, 0x00, 0x00, 0x00);
            theme.ToolBarBackground = Color.FromRgb(0xF5, 0xF5, 0xF5);
        }
        theme.BaseTheme = baseTheme;
    }

    private static BaseTheme WindowsAppsTheme()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0 ? BaseTheme.Dark : BaseTheme.Light;
        }
        catch (Exception)
        {
            return BaseTheme.Light;
        }
    }
}
