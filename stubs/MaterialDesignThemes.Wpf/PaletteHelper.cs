// Stand-in for MaterialDesignThemes.Wpf's PaletteHelper: reads the current Material Design base
// colours from the application resources and writes a changed Theme back as the brushes
// MaterialDesignBackground, MaterialDesignPaper, MaterialDesignCardBackground, MaterialDesignBody,
// MaterialDesignBodyLight, MaterialDesignDivider and MaterialDesignToolBarBackground.
using System.Windows;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public class PaletteHelper
{
    private const string BaseThemeKey = "MaterialDesignBaseTheme";

    /// <summary>The theme now in the application resources; the light palette if none was set yet.</summary>
    public Theme GetTheme()
    {
        var resources = RequireResources();
        var theme = new Theme();
        theme.SetBaseTheme(resources[BaseThemeKey] is BaseTheme stored ? stored : BaseTheme.Light);

        theme.Background = ReadColor(resources, "MaterialDesignBackground", theme.Background);
        theme.Paper = ReadColor(resources, "MaterialDesignPaper", theme.Paper);
        theme.CardBackground = ReadColor(resources, "MaterialDesignCardBackground", theme.CardBackground);
        theme.Body = ReadColor(resources, "MaterialDesignBody", theme.Body);
        theme.BodyLight = ReadColor(resources, "MaterialDesignBodyLight", theme.BodyLight);
        theme.Divider = ReadColor(resources, "MaterialDesignDivider", theme.Divider);
        theme.ToolBarBackground = ReadColor(resources, "MaterialDesignToolBarBackground", theme.ToolBarBackground);
        return theme;
    }

    public void SetTheme(Theme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        var resources = RequireResources();

        resources[BaseThemeKey] = theme.BaseTheme;
        WriteBrush(resources, "MaterialDesignBackground", theme.Background);
        WriteBrush(resources, "MaterialDesignPaper", theme.Paper);
        WriteBrush(resources, "MaterialDesignCardBackground", theme.CardBackground);
        WriteBrush(resources, "MaterialDesignBody", theme.Body);
        WriteBrush(resources, "MaterialDesignBodyLight", theme.BodyLight);
        WriteBrush(resources, "MaterialDesignDivider", theme.Divider);
        WriteBrush(resources, "MaterialDesignToolBarBackground", theme.ToolBarBackground);
    }

    private static ResourceDictionary RequireResources() =>
        Application.Current?.Resources
        ?? throw new InvalidOperationException("PaletteHelper needs a running WPF Application.");

    private static Color ReadColor(ResourceDictionary resources, string key, Color fallback) =>
        resources[key] is SolidColorBrush brush ? brush.Color : fallback;

    /// <summary>Each brush is replaced, not mutated, so DynamicResource users pick up the change.</summary>
    private static void WriteBrush(ResourceDictionary resources, string key, Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        resources[key] = brush;
    }
}
