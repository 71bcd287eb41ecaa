using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using System.Text.Json;

namespace AlveNix.Desktop.Views
{
    public partial class MailWorkspaceView : UserControl
    {
        /// <summary>
        /// The account switcher: a backdrop over the whole workspace with the mailboxes on a card.
        /// Choosing one shows its Inbox; pressing the backdrop closes it.
        /// </summary>
        private Border AccountSwitcherOverlay = null!;

        private Border BuildAccountSwitcherOverlay()
        {
            var prompt = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
            prompt.Bind(TextBlock.TextProperty, new Binding("SystemMessage"));
            BindResource(prompt, TextBlock.ForegroundProperty, "TextPrimaryBrush");

            var mailboxes = new MailDashboard();
            // A chosen mailbox closes the switcher; the chip's own command opens its Inbox.
            mailboxes.AddHandler(Button.ClickEvent, (_, _) => AccountSwitcherOverlay.IsVisible = false);

            var card = new Border
            {
                Padding = new Thickness(20),
                CornerRadius = new CornerRadius(12),
                MaxWidth = 560,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel { Children = { prompt, mailboxes } },
            };
            BindResource(card, Border.BackgroundProperty, "SurfaceBrush");
            // Presses on the card stay on the card, so only the backdrop closes the switcher.
            card.PointerPressed += (_, e) => e.Handled = true;

            AccountSwitcherOverlay = new Border
            {
                IsVisible = false,
                Background = new SolidColorBrush(Colors.Black, 0.35),
                Child = card,
            };
            AccountSwitcherOverlay.PointerPressed += OnAccountSwitcherPressed;
            return AccountSwitcherOverlay;
        }

        /// <summary>The resize strip at the folder pane's edge: a hairline that shows on hover.</summary>
        private static Control BuildFolderPaneEdge()
        {
            var strip = new Border { Background = Brushes.Transparent };
            var line = new Border { Width = 2, HorizontalAlignment = HorizontalAlignment.Right, Opacity = 0 };
            BindResource(line, Border.BackgroundProperty, "ThemePrimaryBrush");
            strip.PointerEntered += (_, _) => line.Opacity = 1;
            strip.PointerExited += (_, _) => line.Opacity = 0;
            strip.Child = line;
            return strip;
        }

        /// <summary>A folder in the tree: its name and, when there is unread mail, the unread count.</summary>
        private static Control BuildFolderItem()
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 4, 4, 4), Background = Brushes.Transparent };

            // Where the folder's mail is filed in the Vault. The menu opens in a popup, so the
            // command is found through the logical tree, on the tree's view model; the folder is
            // the row's own DataContext.
            var filingItem = new MenuItem { Header = "Vault filing…" };
            filingItem.Bind(MenuItem.CommandProperty, new Binding("DataContext.FolderListVM.RequestFilingLocationCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(TreeView), Tree = TreeType.Logical }
            });
            filingItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            row.ContextMenu = new ContextMenu { Items = { filingItem } };

            var name = new TextBlock { FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            BindResource(name, TextBlock.ForegroundProperty, "TextPrimaryBrush");
            row.Children.Add(name);

            var count = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(count, 1);
            count.Bind(TextBlock.TextProperty, new Binding("UnreadCount"));
            count.Bind(IsVisibleProperty, new Binding("UnreadCount") { Converter = Conv.NotEmpty });
            BindResource(count, TextBlock.ForegroundProperty, "ThemePrimaryBrush");
            row.Children.Add(count);

            return row;
        }

        /// <summary>
        /// One folder in the "Move to" flyout. The row's DataContext is the folder; the move command
        /// is the list's, found through the enclosing ItemsControl, and takes the folder's path.
        /// </summary>
        private static Control BuildMoveTargetItem()
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            content.Children.Add(new MaterialIcon { Kind = MaterialIconKind.FolderOutline, Width = 16, Height = 16 });
            var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            content.Children.Add(name);

            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Content = content,
            };
            button.Classes.Add("plain");
            button.Bind(Button.CommandProperty, new Binding("DataContext.MoveEmailCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
            });
            button.Bind(Button.CommandParameterProperty, new Binding("Path"));
            return button;
        }
    }
}
