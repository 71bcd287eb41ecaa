/*
 * Changes the app theme by swapping one merged resource dictionary on the UI thread, and remembers
 * the chosen value.
 */
using AlveNix.Core.enums;
using AlveNix.Core.Interfaces;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace SyvaNix.Services;

public class WpfThemeService : IThemeService
{
    private AppTheme _currentTheme;

    public void ApplyTheme(AppTheme theme)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            var mergedDictionaries = Application.Current.Resources.MergedDictionaries;

            // Resolve the theme dictionary URI
            var uri = theme switch
            {
                AppTheme.Dark   => new Uri("Themes/DarkTheme.xaml",   UriKind.Relative),
                AppTheme.Ocean  => new Uri("Themes/OceanTheme.xaml",  UriKind.Relative),
                AppTheme.Forest => new Uri("Themes/ForestTheme.xaml", UriKind.Relative),
                AppTheme.Sunset => new Uri("Themes/SunsetTheme.xaml", UriKind.Relative),
                _               => new Uri("Themes/LightTheme.xaml",  UriKind.Relative)
            };

            // Setting Source loads the XAML at once, so a missing theme file throws here, before
            // the old theme is removed.
            var newDict = new ResourceDictionary { Source = uri };

            // Remove the current theme dictionary
            var existing = mergedDictionaries.FirstOrDefault(d =>
                d.Source != null && d.Source.OriginalString.EndsWith("Theme.xaml"));

            // Only the first dictionary whose Source ends in "Theme.xaml" is removed, and it is
            // found by name alone.
            if (existing != null) mergedDictionaries.Remove(existing);

            // Added last, so its keys override the same keys in earlier dictionaries.
            mergedDictionaries.Add(newDict);

            // Holds AppTheme's default value until ApplyTheme has run; it is not read back from
            // the loaded resources.
            _currentTheme = theme;
        });
    }

    public AppTheme GetCurrentTheme() => _currentTheme;
}
