using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace AlveNix.Desktop;

/// <summary>
/// SVG-style path data ("M0,0 L10,10 ...") as a geometry for a Path; nothing for empty or
/// unreadable data.
/// </summary>
public class StreamGeometryConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string data || string.IsNullOrWhiteSpace(data)) return null;
        try { return StreamGeometry.Parse(data); }
        catch (FormatException) { return null; }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Avalonia.Data.BindingOperations.DoNothing;
}
