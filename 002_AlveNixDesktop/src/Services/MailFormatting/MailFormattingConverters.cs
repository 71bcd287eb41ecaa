using System.Globalization;
using Avalonia.Data.Converters;
using AlveNix.Core.Helper;
using AlveNix.Desktop.Views;

namespace AlveNix.Core.Services.MailFormatting;

// The mail workspace's XAML converters. They are Avalonia converters, so they live in the desktop
// app, under the namespace the workspace's XAML names for them. All are one-way.

/// <summary>A contact's name or address as its avatar colour; the same contact always gets the same one.</summary>
public class ContactColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Conv.AvatarBrush.Convert(value, targetType, parameter, culture);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Avalonia.Data.BindingOperations.DoNothing;
}

/// <summary>
/// A message body as the HTML the reading view shows: cleaned for reading and carrying the reading
/// policy. A plain-text body is turned into HTML first.
/// </summary>
public class HtmlBodyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var body = value as string ?? string.Empty;
        var html = HtmlTextHelper.LooksLikeHtml(body) ? body : HtmlTextHelper.PlainTextToHtml(body);
        return EmailHtmlSafety.WithReadingPolicy(EmailHtmlSafety.CleanReadingHtml(html));
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Avalonia.Data.BindingOperations.DoNothing;
}

/// <summary>A recipient header ("To", "Cc") with every address written out in full.</summary>
public class MailRecipientsConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => EmailAddressDisplayHelper.TidyList(value as string);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Avalonia.Data.BindingOperations.DoNothing;
}

/// <summary>A message's date in full, in local time: "Tue 4 Mar 2025, 14:05".</summary>
public class MailDateConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not DateTime date || date == default) return string.Empty;
        var local = date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;
        return local.ToString("ddd d MMM yyyy, HH:mm", culture);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Avalonia.Data.BindingOperations.DoNothing;
}

/// <summary>The first letter of a name or "Name &lt;address&gt;", upper case.</summary>
public class NameInitialConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Conv.SenderInitial.Convert(value, targetType, parameter, culture);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Avalonia.Data.BindingOperations.DoNothing;
}

/// <summary>An HTML body as its readable plain text; plain text stays as it is.</summary>
public class PlainTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var body = value as string ?? string.Empty;
        return HtmlTextHelper.LooksLikeHtml(body) ? HtmlTextHelper.HtmlToPlainText(body) : body;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Avalonia.Data.BindingOperations.DoNothing;
}

/// <summary>
/// A mail text as the document handed to the browser view: plain text becomes an HTML fragment
/// that shows the same lines; HTML is handed over as it is.
/// </summary>
public class MailToBrowserTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var text = value as string ?? string.Empty;
        return HtmlTextHelper.LooksLikeHtml(text) ? text : HtmlTextHelper.PlainTextToHtml(text);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Avalonia.Data.BindingOperations.DoNothing;
}
