using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace AlveNix.Desktop.Views
{
    public partial class VaultGridView : UserControl
    {
        /// <summary>
        /// One node row. Its left margin comes from Depth through Conv.IndentMargin, so deeper
        /// nodes sit further right.
        /// </summary>
        private static Control BuildEntryRow()
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            row.Bind(Layoutable.MarginProperty, new Binding("Depth")
            {
                Converter = Conv.IndentMargin
            });

            // The fixed 24 width keeps names at one offset for a given depth, whatever glyph
            // ExpanderGlyph shows.
            var iconButton = new Button();
            row.Children.Add(iconButton);
            iconButton.Classes.Add("plain");
            iconButton.Width = 24D;
            iconButton.Padding = new Thickness(0D, 0D, 0D, 0D);
            iconButton.Bind(ContentControl.ContentProperty, new Binding("ExpanderGlyph"));
            // Both buttons pass the node itself as the parameter and differ only in which list
            // command they run.
            iconButton.Bind(Button.CommandProperty, ListCommandBinding("ToggleLocationNodeCommand"));
            iconButton.Bind(Button.CommandParameterProperty, new Binding());

            var nameButton = new Button();
            row.Children.Add(nameButton);
            nameButton.Classes.Add("plain");
            nameButton.HorizontalContentAlignment = HorizontalAlignment.Left;
            nameButton.Padding = new Thickness(6D, 4D, 6D, 4D);
            nameButton.Bind(ContentControl.ContentProperty, new Binding("Name"));
            nameButton.Bind(Button.CommandProperty, ListCommandBinding("SelectLocationCommand"));
            nameButton.Bind(Button.CommandParameterProperty, new Binding());

            return row;
        }

        /// <summary>
        /// FindAncestor stops at the nearest ItemsControl. Nesting these rows inside another
        /// ItemsControl would change whose DataContext supplies the command.
        /// </summary>
        private static Binding ListCommandBinding(string commandName)
        {
            return new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            };
        }
    }
}
