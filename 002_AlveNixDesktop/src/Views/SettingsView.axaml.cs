/*
 * Builds, in code, the card shown for one account in the settings account list. Every plain
 * binding resolves against the card's inherited DataContext, the account item, while list-wide
 * flags and commands are fetched from the DataContext of the nearest ItemsControl ancestor. Action
 * buttons either raise a Click handler with the account placed in their Tag, or run a list command
 * with the account as its parameter. Brushes from resources are bound, so they follow later
 * resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace AlveNix.Desktop.Views;

/// <summary>
/// User settings: the accounts on this machine and what can be done with each.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Builds the card shown for one account in the account list. The top holds the avatar,
    /// the name and the badges. The account's actions sit underneath. Commands that act on the
    /// account list come from the view model of the surrounding list.
    /// </summary>
    private Control BuildAccountCard()
    {
        // Root of the card and the method's return value. It holds one grid with the header in row
        // 0 and the actions footer in row 1.
        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 15),
            Padding = new Thickness(20),
            BorderThickness = new Thickness(1)
        };
        // GetResourceObservable looks the key up from this control and pushes new values when the
        // resource changes, so the card repaints if the brush is redefined.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("CardBackgroundBrush"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("DividerBrush"));

        // Column 0 sizes to the avatar and column 1 takes the remaining width. Row 1 holds the
        // footer, which spans both columns.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        card.Child = grid;

        // Round avatar with the account's initials.
        var avatar = new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(24) };
        // The corner radius of 24 is half the 48 size, which makes the square a circle. Its fill
        // comes from the account's ColorHex string, passed through Conv.HexBrush.
        avatar.Bind(Border.BackgroundProperty, new Binding("ColorHex") { Converter = Conv.HexBrush });
        var initials = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            FontWeight = FontWeight.Bold,
            FontSize = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initials.Bind(TextBlock.TextProperty, new Binding("AvatarLetter"));
        avatar.Child = initials;
        grid.Children.Add(avatar);

        // Name, address and badges.
        var details = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(details, 1);

        // The name line shows EmailAddress and trims with an ellipsis when too long. The tooltip
        // on the next lines shows the full text.
        var name = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 16, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding("EmailAddress"));
        name.Bind(ToolTip.TipProperty, new Binding("EmailAddress"));
        details.Children.Add(name);

        var infoRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };

        var protocolBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFE8F0FE),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Child = new TextBlock
            {
                Text = "IMAP",
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF1967D2)
            }
        };
        infoRow.Children.Add(protocolBadge);

        var address = new TextBlock
        {
            FontSize = 13,
            Foreground = new ImmutableSolidColorBrush(0xFF808080),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Shows the same EmailAddress as the name line, here next to the protocol badge.
        address.Bind(TextBlock.TextProperty, new Binding("EmailAddress"));
        infoRow.Children.Add(address);

        var defaultBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFE6F4EA),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "Default",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(0xFF137333)
            }
        };
        // The badge stays in the row only for the default account. A hidden badge takes no space,
        // so the remaining items close up.
        defaultBadge.Bind(Visual.IsVisibleProperty, new Binding("IsDefault"));
        infoRow.Children.Add(defaultBadge);

        var sharedBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFFEF7E0),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "Shared",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(0xFFB06000)
            }
        };
        sharedBadge.Bind(Visual.IsVisibleProperty, new Binding("IsSharedMailbox"));
        ToolTip.SetTip(sharedBadge, "A company shared mailbox. Your admin adds and removes it in the Portal.");
        infoRow.Children.Add(sharedBadge);

        details.Children.Add(infoRow);
        grid.Children.Add(details);

        // Actions under a divider line.
        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, 16, 0, 0),
            Padding = new Thickness(0, 12, 0, 0)
        };
        Grid.SetRow(footer, 1);
        Grid.SetColumnSpan(footer, 2);
        footer.Bind(Border.BorderBrushProperty, footer.GetResourceObservable("DividerBrush"));

        var actions = new WrapPanel();
        // Matches only Buttons that are direct children of a WrapPanel, so the status TextBlock
        // gets no margin. The right margin of 8 spaces the buttons, and the bottom margin of 6
        // separates rows when the panel wraps.
        var buttonSpacing = new Style(x => x.OfType<WrapPanel>().Child().OfType<Button>());
        buttonSpacing.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 6)));
        actions.Styles.Add(buttonSpacing);

        // Gives every action button the "outline" class so they share one style.
        Button ActionButton(string text)
        {
            var button = new Button { Content = text };
            button.Classes.Add("outline");
            return button;
        }

        // Binds to a property of the list's view model rather than the account. For example,
        // "SetDefaultAccountCommand" becomes DataContext.SetDefaultAccountCommand on the first
        // ItemsControl above the card.
        static Binding ListBinding(string path) => new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        };

        var outOfOffice = ActionButton("Out of office");
        // An empty Binding puts the whole account item on the button's Tag, where a Click handler
        // can read it from the sender.
        outOfOffice.Bind(Control.TagProperty, new Binding());
        outOfOffice.Click += OutOfOffice_Click;
        ToolTip.SetTip(outOfOffice, "Send automatic replies while you are away");
        // Visibility depends on a list-level flag, so this button is shown or hidden on every card
        // at once.
        outOfOffice.Bind(Visual.IsVisibleProperty, ListBinding("IsOutOfOfficeSupported"));
        actions.Children.Add(outOfOffice);

        var rules = ActionButton("Rules");
        rules.Bind(Control.TagProperty, new Binding());
        rules.Click += Rules_Click;
        ToolTip.SetTip(rules, "Move or mark new mail automatically");
        actions.Children.Add(rules);

        var blockedSenders = ActionButton("Blocked senders");
        blockedSenders.Bind(Control.TagProperty, new Binding());
        blockedSenders.Click += BlockedSenders_Click;
        ToolTip.SetTip(blockedSenders, "People and domains whose mail goes straight to Junk");
        actions.Children.Add(blockedSenders);

        var exportMailbox = ActionButton("Export mailbox");
        exportMailbox.Bind(Control.TagProperty, new Binding());
        exportMailbox.Click += ExportMailbox_Click;
        ToolTip.SetTip(exportMailbox, "Save every folder as .mbox files (opens in Apple Mail, Thunderbird and others)");
        actions.Children.Add(exportMailbox);

        var status = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFF1A73E8)
        };
        status.Bind(TextBlock.TextProperty, new Binding("ExportStatus"));
        // The status text shows ExportStatus and is visible only while IsExporting is true.
        status.Bind(Visual.IsVisibleProperty, new Binding("IsExporting"));
        actions.Children.Add(status);

        var setUpOnPhone = ActionButton("Set up on phone");
        // Only personal accounts offer phone setup. The Remove button uses the same rule.
        setUpOnPhone.Bind(Visual.IsVisibleProperty, new Binding("IsPersonalAccount"));
        setUpOnPhone.Bind(Control.TagProperty, new Binding());
        setUpOnPhone.Click += SetUpOnPhone_Click;
        ToolTip.SetTip(setUpOnPhone, "Show a QR code that configures this account in the Android app");
        actions.Children.Add(setUpOnPhone);

        var setAsDefault = ActionButton("Set as default");
        // The leading "!" negates the bound value, so this button appears only on accounts that
        // are not the default.
        setAsDefault.Bind(Visual.IsVisibleProperty, new Binding("!IsDefault"));
        setAsDefault.Bind(Button.CommandProperty, ListBinding("SetDefaultAccountCommand"));
        // The command receives the account item itself as its parameter, which tells the
        // list-level command which account to act on.
        setAsDefault.Bind(Button.CommandParameterProperty, new Binding());
        actions.Children.Add(setAsDefault);

        var remove = ActionButton("Remove");
        remove.Bind(Visual.IsVisibleProperty, new Binding("IsPersonalAccount"));
        // These local values override anything the "outline" style sets for these properties, so
        // Remove keeps its own border and text colour.
        remove.BorderBrush = new ImmutableSolidColorBrush(0xFFD32F2F);
        remove.Foreground = new ImmutableSolidColorBrush(0xFFD32F2F);
        remove.Bind(Button.CommandProperty, ListBinding("RemoveAccountCommand"));
        remove.Bind(Button.CommandParameterProperty, new Binding());
        actions.Children.Add(remove);

        footer.Child = actions;
        grid.Children.Add(footer);

        return card;
    }
}
