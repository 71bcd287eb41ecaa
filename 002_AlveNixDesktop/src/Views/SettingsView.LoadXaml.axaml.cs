using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AlveNix.Desktop.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Loads the paired XAML, so every child control exists once this returns. The constructor in
    /// SettingsView.cs does the same through the generated InitializeComponent.
    /// </summary>
    private void LoadXaml() => AvaloniaXamlLoader.Load(this);
}
