using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AlveNix.Desktop.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Loads the paired XAML at construction, so every child control exists once this returns.
    /// </summary>
    public SettingsView() => AvaloniaXamlLoader.Load(this);
}
