/*
 * Avalonia user control code-behind whose constructor only loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AlveNix.Desktop.Views;

public partial class FilingPanelView : UserControl
{
    public FilingPanelView()
    {
        InitializeComponent();
    }
}
