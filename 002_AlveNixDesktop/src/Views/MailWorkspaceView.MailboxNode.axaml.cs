/*
 * Builds the visual for a mailbox row in code. Each row has a round coloured avatar holding a
 * letter, the mailbox address above a fixed "Mailbox" caption, and a right-click menu for adding a
 * folder. The avatar colour is converted from a hex string by Conv.HexBrush, while the text
 * colours follow theme resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace AlveNix.Desktop.Views;

public partial class MailWorkspaceView : UserControl
{
    /// <summary>
    /// Builds the mailbox row from code; every binding resolves against the row's DataContext, so
    /// the tree item's data must expose AvatarLetter, ColorHex and EmailAddress.
    /// </summary>
    private static Control BuildMailboxNode()
    {
        // The transparent background makes the whole row hit-testable, so a right-click anywhere
        // on it opens the menu, not only a click on the text.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 8, 0, 6),
            Background = Brushes.Transparent
        };

        var newFolderItem = new MenuItem { Header = "New Folder…" };
        // The menu lives outside the visual tree, so the command comes from the enclosing
        // TreeView's DataContext, not the row's, found through the logical tree.
        newFolderItem.Bind(MenuItem.CommandProperty, new Binding("DataContext.FolderListVM.NewFolderCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(TreeView), Tree = TreeType.Logical }
        });
        // A path-less Binding passes the row's own data item as the command parameter.
        newFolderItem.Bind(MenuItem.CommandParameterProperty, new Binding());

        var contextMenu = new ContextMenu();
        contextMenu.Items.Add(newFolderItem);
        root.ContextMenu = contextMenu;

        var initials = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initials.Bind(TextBlock.TextProperty, new Binding("AvatarLetter"));

        // A 30 by 30 box with a corner radius of 15, which is half its size, draws as a circle.
        var avatar = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(15),
            Margin = new Thickness(0, 0, 10, 0),
            Child = initials
        };
        avatar.Bind(Border.BackgroundProperty, new Binding("ColorHex") { Converter = Conv.HexBrush });
        root.Children.Add(avatar);

        var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Column 1 is the star column, so the details take the width left after the Auto avatar
        // column. A long address is then cut with an ellipsis.
        Grid.SetColumn(details, 1);

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("EmailAddress"));
        // A resource observable keeps the brush in step if the theme resource changes later.
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextPrimaryBrush"));
        details.Children.Add(name);

        var caption = new TextBlock
        {
            Text = "Mailbox",
            FontSize = 11
        };
        caption.Bind(TextBlock.ForegroundProperty, caption.GetResourceObservable("TextMutedBrush"));
        details.Children.Add(caption);

        root.Children.Add(details);
        return root;
    }
}
