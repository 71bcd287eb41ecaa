// Stand-in for MaterialDesignThemes.Wpf's HintAssist: the Hint attached property. A text or password
// box with a hint shows it as greyed placeholder text while the box is empty.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Paints the Hint of a TextBox or PasswordBox as grey text in a HintAdorner while the box is
/// empty, waiting for Loaded until an adorner layer exists and repainting on each text change.
/// Other controls are ignored, unlike Material Design in XAML, whose control styles also show hints
/// on combo boxes and other fields.
/// </summary>
public static class HintAssist
{
    public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
        "Hint", typeof(object), typeof(HintAssist),
        new FrameworkPropertyMetadata(null, OnHintChanged));

    public static object? GetHint(DependencyObject element) => element.GetValue(HintProperty);

    public static void SetHint(DependencyObject element, object? value) => element.SetValue(HintProperty, value);

    private static void OnHintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Control box || (box is not TextBox && box is not PasswordBox)) return;

        if (box.IsLoaded)
        {
            RefreshAdorner(box);
            return;
        }

        // The adorner layer exists only once the box is in a loaded visual tree.
        box.Loaded -= OnBoxLoaded;
        box.Loaded += OnBoxLoaded;
    }

    private static void OnBoxLoaded(object sender, RoutedEventArgs e)
    {
        var box = (Control)sender;
        box.Loaded -= OnBoxLoaded;
        RefreshAdorner(box);
    }

    private static void RefreshAdorner(Control box)
    {
        var layer = AdornerLayer.GetAdornerLayer(box);
        if (layer == null) return;

        var existing = layer.GetAdorners(box)?.OfType<HintAdorner>().FirstOrDefault();
        if (existing != null)
        {
            existing.InvalidateVisual();
            return;
        }

        var adorner = new HintAdorner(box);
        layer.Add(adorner);
        switch (box)
        {
            case TextBox textBox:
                textBox.TextChanged += (_, _) => adorner.InvalidateVisual();
                break;
            case PasswordBox passwordBox:
                passwordBox.PasswordChanged += (_, _) => adorner.InvalidateVisual();
                break;
        }
    }

    /// <summary>Draws the hint over the box's text area while the box holds no text.</summary>
    private sealed class HintAdorner : Adorner
    {
        public HintAdorner(UIElement adornedElement) : base(adornedElement)
        {
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var box = (Control)AdornedElement;
            var isEmpty = box switch
            {
                TextBox textBox => string.IsNullOrEmpty(textBox.Text),
                PasswordBox passwordBox => passwordBox.SecurePassword.Length == 0,
                _ => false,
            };
            var hint = GetHint(box)?.ToString();
            if (!isEmpty || string.IsNullOrEmpty(hint) || box.Visibility != Visibility.Visible) return;

            var text = new FormattedText(
                hint,
                System.Globalization.CultureInfo.CurrentUICulture,
                box.FlowDirection,
                new Typeface(box.FontFamily, box.FontStyle, box.FontWeight, box.FontStretch),
                box.FontSize,
                Brushes.Gray,
                VisualTreeHelper.GetDpi(box).PixelsPerDip);

            var left = box.Padding.Left + box.BorderThickness.Left + 2;
            var top = Math.Max(0, (box.ActualHeight - text.Height) / 2);
            drawingContext.DrawText(text, new Point(left, top));
        }
    }
}
