/*
 * Avalonia window whose controls and layout are loaded from its paired XAML at construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AlveNix.Desktop.Views
{
    public class ComposeWindow : Window
    {
        public ComposeWindow()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
