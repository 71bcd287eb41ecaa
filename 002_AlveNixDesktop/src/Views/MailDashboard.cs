using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using AlveNix.Core.Models;

namespace AlveNix.Desktop.Views;

/// <summary>
/// The mailboxes at a glance: one chip per account (and "All inboxes" with several), each opening
/// that mailbox's Inbox. Its DataContext is the mail workspace's view model.
/// </summary>
public class MailDashboard : UserControl
{
    public MailDashboard()
    {
        var chips = new ItemsControl
        {
            Margin = new Thickness(16, 10, 16, 4),
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 8, LineSpacing = 8 }),
            ItemTemplate = new FuncDataTemplate<AccountTreeItem>((_, _) => BuildChip()),
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("FolderListVM.AccountNodes"));
        Content = chips;
    }

    private static Control BuildChip()
    {
        var letter = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        letter.Bind(TextBlock.TextProperty, new Binding("AvatarLetter"));
        var avatar = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Child = letter };
        // "All inboxes" has no colour of its own and takes the brand colour.
        avatar.Bind(Border.BackgroundProperty, new Binding("ColorHex") { Converter = Conv.HexBrush, TargetNullValue = Brand.Primary });

        var address = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis };
        address.Bind(TextBlock.TextProperty, new Binding("EmailAddress"));
        address.Bind(TextBlock.ForegroundProperty, address.GetResourceObservable("TextPrimaryBrush"));

        var chip = new Button
        {
            Padding = new Thickness(6, 4, 12, 4),
            CornerRadius = new CornerRadius(16),
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { avatar, address } },
        };
        chip.Classes.Add("plain");
        ToolTip.SetTip(chip, "Open this Inbox");
        // The chip's DataContext is the account node; the command is the message list's, on the
        // dashboard's DataContext.
        chip.Bind(Button.CommandProperty, new Binding("DataContext.EmailListVM.MailboxSelectedCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MailDashboard) },
        });
        chip.Bind(Button.CommandParameterProperty, new Binding("AccountId"));
        return chip;
    }
}
