/*
 * Builds in code the button used as one download-list row: a three-column grid holding a file
 * icon, the item's trimmed name and its muted size, with text, command and parameter all bound
 * from the row's data item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

namespace AlveNix.Desktop.Views;

public partial class VaultGridView : UserControl
{
    /// <summary>
    /// One row of the download list: an icon, the item's name (trimmed with an ellipsis)
    /// and its size in small grey text. A click runs the list's download command for the item.
    /// </summary>
    private static Button BuildDownloadButton()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(6, 4, 6, 4),
        };
        button.Classes.Add("plain");
        ToolTip.SetTip(button, "Download");
        // The button's own DataContext is the row item, so the command is looked up on the
        // DataContext of the nearest ancestor ItemsControl; without the RelativeSource it would be
        // searched for on the item itself.
        button.Bind(Button.CommandProperty, new Binding("DataContext.DownloadObjectCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        // A path-less Binding passes the row item itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // Auto, star, Auto lets the name column take the leftover width, so a long name is trimmed
        // rather than pushing the size out.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(new MaterialIcon
        {
            Kind = MaterialIconKind.FileOutline,
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 6, 0),
        });

        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var size = new TextBlock
        {
            FontSize = 11,
            Foreground = MutedBrush,
            Margin = new Thickness(6, 0, 0, 0),
        };
        Grid.SetColumn(size, 2);
        size.Bind(TextBlock.TextProperty, new Binding("Size"));
        grid.Children.Add(size);

        button.Content = grid;
        return button;
    }
}
