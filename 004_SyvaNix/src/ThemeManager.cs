/*
 * Swaps the WPF application's active colour theme by replacing one theme resource dictionary among
 * the application's merged dictionaries, with the work run on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SyvaNix
{
    public static class ThemeManager
    {
        public enum ThemeType { Light, Dark, Ocean, Forest, Sunset }

        public static void ApplyTheme(ThemeType theme)
        {
            // Invoke runs synchronously on the UI thread, so a caller on any thread blocks until
            // the swap is done.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
                
                string themePath;
                switch (theme)
                {
                    case ThemeType.Dark: themePath = "Themes/DarkTheme.xaml"; break;
                    case ThemeType.Ocean: themePath = "Themes/OceanTheme.xaml"; break;
                    case ThemeType.Forest: themePath = "Themes/ForestTheme.xaml"; break;
                    case ThemeType.Sunset: themePath = "Themes/SunsetTheme.xaml"; break;
                    // Light and any enum value outside the named cases fall back to the light
                    // theme.
                    default: themePath = "Themes/LightTheme.xaml"; break;
                }

                // Setting Source loads the XAML here, so a failed load throws before the current
                // theme is removed.
                var newTheme = new ResourceDictionary { Source = new Uri(themePath, UriKind.Relative) };

                // Remove old theme
                var oldTheme = mergedDictionaries.FirstOrDefault(d => d.Source != null && d.Source.OriginalString.EndsWith("Theme.xaml"));
                // Only the first dictionary whose Source ends in Theme.xaml is removed, and
                // dictionaries without a Source are never matched.
                if (oldTheme != null)
                {
                    mergedDictionaries.Remove(oldTheme);
                }

                // Add new theme
                mergedDictionaries.Add(newTheme);
            });
        }
    }
}
