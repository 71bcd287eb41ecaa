// Stand-in for Material.Avalonia's ShadowAssist (package Material.Styles, not served here): the
// ShadowDepth attached property, drawn as a drop shadow on the control it is set on.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Material.Styles.Assists;

public enum ShadowDepth { Depth0, Depth1, Depth2, Depth3, Depth4, Depth5 }

public static class ShadowAssist
{
    public static readonly AttachedProperty<ShadowDepth> ShadowDepthProperty =
        AvaloniaProperty.RegisterAttached<Control, ShadowDepth>("ShadowDepth", typeof(ShadowAssist), ShadowDepth.Depth0);

    static ShadowAssist()
    {
        ShadowDepthProperty.Changed.AddClassHandler<Border>((border, e) =>
        {
            var depth = (int)e.GetNewValue<ShadowDepth>();
            border.BoxShadow = depth == 0
                ? default
                : BoxShadows.Parse($"0 {depth} {depth * 3} 0 #40000000");
        });
    }

    public static ShadowDepth GetShadowDepth(AvaloniaObject element) => element.GetValue(ShadowDepthProperty);

    public static void SetShadowDepth(AvaloniaObject element, ShadowDepth value) => element.SetValue(ShadowDepthProperty, value);
}
