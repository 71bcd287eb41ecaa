/*
 * A window whose whole content comes from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AlveNix.Desktop.Views;

public partial class SignatureEditorWindow : Window
{
    public SignatureEditorWindow() => AvaloniaXamlLoader.Load(this);
}
