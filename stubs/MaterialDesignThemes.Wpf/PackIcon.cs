// Stand-in for MaterialDesignThemes.Wpf's PackIcon: draws the Material Design icon named by Kind,
// filled with Foreground and scaled to the control's size (16 x 16 unless Width/Height say otherwise).
// The path data comes from the Material.Icons package.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Material.Icons;

namespace MaterialDesignThemes.Wpf;

public class PackIcon : Control
{
    private const double DefaultSize = 16;

    /// <summary>Parsed glyphs, shared by every icon of the same kind.</summary>
    private static readonly Dictionary<PackIconKind, Geometry> Geometries = new();

    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new FrameworkPropertyMetadata(default(PackIconKind),
            FrameworkPropertyMetadataOptions.AffectsRender));

    static PackIcon()
    {
        // Foreground is inherited, so a glyph takes its host's text colour (a button's) unless set.
        FocusableProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(false));
        IsTabStopProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(false));
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        var width = double.IsNaN(Width) ? DefaultSize : Width;
        var height = double.IsNaN(Height) ? DefaultSize : Height;
        return new Size(Math.Min(width, constraint.Width), Math.Min(height, constraint.Height));
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var geometry = GetGeometry(Kind);
        if (geometry == null || ActualWidth <= 0 || ActualHeight <= 0) return;

        // Material Design glyphs are drawn on a 24 x 24 grid; keep the aspect and centre the glyph.
        const double grid = 24;
        var scale = Math.Min(ActualWidth, ActualHeight) / grid;
        var offsetX = (ActualWidth - grid * scale) / 2;
        var offsetY = (ActualHeight - grid * scale) / 2;

        drawingContext.PushTransform(new TranslateTransform(offsetX, offsetY));
        drawingContext.PushTransform(new ScaleTransform(scale, scale));
        drawingContext.DrawGeometry(Foreground, null, geometry);
        drawingContext.Pop();
        drawingContext.Pop();
    }

    private static Geometry? GetGeometry(PackIconKind kind)
    {
        lock (Geometries)
        {
            if (Geometries.TryGetValue(kind, out var cached)) return cached;

            // "Error" is the pack's alias for the alert-circle glyph.
            var name = kind == PackIconKind.Error ? nameof(MaterialIconKind.AlertCircle) : kind.ToString();
            if (!Enum.TryParse(name, out MaterialIconKind iconKind)) return null;

            var geometry = Geometry.Parse(MaterialIconDataProvider.GetData(iconKind));
            geometry.Freeze();
            Geometries[kind] = geometry;
            return geometry;
        }
    }
}
