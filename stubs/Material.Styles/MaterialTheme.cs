// Stand-in for Material.Avalonia's MaterialTheme (package Material.Styles, not served here): a Styles
// that brings Avalonia's Fluent theme and the primary/secondary brushes the program's styles ask for.
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Material.Styles.Themes;

public enum BaseThemeMode { Inherit, Light, Dark }

/// <summary>
/// Only DeepPurple and Lime exist in this stub's colour enums, where Material.Avalonia offers the
/// full Material palette for both.
/// </summary>
public enum PrimaryColor { DeepPurple }

public enum SecondaryColor { Lime }

public class MaterialTheme : Avalonia.Styling.Styles
{
    private static readonly Dictionary<PrimaryColor, (Color Mid, Color Light, Color Dark)> Primaries = new()
    {
        [PrimaryColor.DeepPurple] = (Color.Parse("#673AB7"), Color.Parse("#9575CD"), Color.Parse("#512DA8")),
    };

    private static readonly Dictionary<SecondaryColor, Color> Secondaries = new()
    {
        [SecondaryColor.Lime] = Color.Parse("#CDDC39"),
    };

    private BaseThemeMode _baseTheme = BaseThemeMode.Inherit;
    private PrimaryColor _primary = PrimaryColor.DeepPurple;
    private SecondaryColor _secondary = SecondaryColor.Lime;

    public MaterialTheme()
    {
        Add(new FluentTheme());
        Apply();
    }

    public BaseThemeMode BaseTheme
    {
        get => _baseTheme;
        set { _baseTheme = value; Apply(); }
    }

    public PrimaryColor PrimaryColor
    {
        get => _primary;
        set { _primary = value; Apply(); }
    }

    public SecondaryColor SecondaryColor
    {
        get => _secondary;
        set { _secondary = value; Apply(); }
    }

    private void Apply()
    {
        var (mid, light, dark) = Primaries[_primary];
        var secondary = Secondaries[_secondary];
        // Inherit counts as light here, and Dark changes only the two text and hover brushes
        // below, not the Fluent controls; Material.Avalonia follows the app's theme variant and
        // recolours its own controls.
        var darkBase = _baseTheme == BaseThemeMode.Dark;

        Resources["MaterialPrimaryMidBrush"] = new SolidColorBrush(mid);
        Resources["MaterialPrimaryLightBrush"] = new SolidColorBrush(light);
        Resources["MaterialPrimaryDarkBrush"] = new SolidColorBrush(dark);
        Resources["MaterialSecondaryMidBrush"] = new SolidColorBrush(secondary);

        // The names the program's own styles read; its theme service overwrites them at run time.
        Resources["ThemePrimaryBrush"] = new SolidColorBrush(mid);
        Resources["ThemePrimaryHoverBrush"] = new SolidColorBrush(light);
        Resources["AccentGradientBrush"] = new LinearGradientBrush
        {
            StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
            EndPoint = new Avalonia.RelativePoint(1, 1, Avalonia.RelativeUnit.Relative),
            GradientStops = { new GradientStop(mid, 0), new GradientStop(dark, 1) },
        };
        Resources["TextPrimaryBrush"] = new SolidColorBrush(darkBase ? Colors.White : Color.Parse("#202124"));
        Resources["HoverBackgroundBrush"] = new SolidColorBrush(darkBase ? Color.Parse("#1FFFFFFF") : Color.Parse("#14000000"));
    }
}
