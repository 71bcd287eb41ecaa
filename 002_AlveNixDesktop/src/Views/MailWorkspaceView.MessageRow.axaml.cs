/*
 * Builds in code the control tree for one message row of the mail list. The root Grid layers a
 * divider background, a left unread bar, and a three-column content grid. That grid holds a
 * checkbox and avatar, a middle area, and a trailing date-and-actions panel. The middle area
 * contains two layouts, a stacked narrow one and a one-line wide one, and both are always added to
 * the same column with the classes "narrowline" and "wideline". Item bindings read properties of
 * the row's data item. List bindings climb to the enclosing ListBox and read its size or its
 * DataContext, which supplies every row command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;
using AlveNix.Core.Models;
using AlveNix.Core.ViewModels;
using System;

namespace AlveNix.Desktop.Views;

public partial class MailWorkspaceView : UserControl
{
    /// <summary>
    /// Has no source, so the path resolves against the DataContext the control inherits, which is
    /// the message item when the control sits inside a list row.
    /// </summary>
    private static Binding ItemBinding(string path, IValueConverter converter = null) =>
        new Binding(path) { Converter = converter };

    /// <summary>
    /// FindAncestor climbs to the nearest ListBox, so the path resolves on the ListBox itself:
    /// "Bounds.Width" reads the list's width, and "DataContext…" reads its view model. Until the
    /// row is attached under a ListBox, there is no ancestor and the binding gives no value.
    /// </summary>
    private static Binding ListBinding(string path, IValueConverter converter = null) =>
        new Binding(path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) },
            Converter = converter
        };

    /// <summary>
    /// Row commands live on the list's view model under EmailListVM, so every command binding
    /// reaches through the ListBox's DataContext rather than the row item.
    /// </summary>
    private static Binding ListCommand(string command) => ListBinding("DataContext.EmailListVM." + command);

    /// <summary>
    /// Binds to the resource's observable rather than reading the resource once, so the property
    /// follows later changes to that resource, looked up from the element's place in the tree.
    /// </summary>
    private static void BindResource(StyledElement element, AvaloniaProperty property, string key) =>
        element.Bind(property, element.GetResourceObservable(key));

    /// <summary>
    /// Builds one context-menu entry whose command comes from the list's view model and whose
    /// parameter is the row item.
    /// </summary>
    private static MenuItem RowMenuItem(string header, string command)
    {
        var item = new MenuItem { Header = header };
        // The menu opens in a popup outside the list's visual tree; the ListBox is found through
        // the logical tree, where the menu hangs from its row.
        var binding = ListCommand(command);
        // The `!` holds because ListBinding always sets RelativeSource. ListCommand returns a
        // fresh Binding on each call, so switching this one to the logical tree leaves the button
        // bindings on the visual tree.
        binding.RelativeSource!.Tree = TreeType.Logical;
        item.Bind(MenuItem.CommandProperty, binding);
        // An empty Binding yields the inherited DataContext itself, so the command receives the
        // message the menu was opened on, not a property of it.
        item.Bind(MenuItem.CommandParameterProperty, new Binding());
        return item;
    }

    /// <summary>
    /// Icon-only button, so the tooltip is its only label. It sits inside the row's visual tree, so
    /// the default visual-tree ancestor search finds the ListBox. The empty parameter binding
    /// passes the row item.
    /// </summary>
    private static Button RowActionButton(string tip, string command, MaterialIconKind kind)
    {
        var button = new Button { Content = new MaterialIcon { Kind = kind, Width = 18, Height = 18 } };
        button.Classes.Add("rowact");
        ToolTip.SetTip(button, tip);
        button.Bind(Button.CommandProperty, ListCommand(command));
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>
    /// All three bindings read Category through different converters: one for the fill, one
    /// deciding visibility, and one for the shown text. The text colour is a fixed literal rather
    /// than a theme resource, unlike the sender and preview text. It is called once per layout with
    /// that layout's margin and font size.
    /// </summary>
    private static Border CategoryBadge(Thickness margin, double fontSize)
    {
        var badge = new Border { Margin = margin, VerticalAlignment = VerticalAlignment.Center };
        badge.Classes.Add("badge");
        badge.Bind(Border.BackgroundProperty, ItemBinding("Category", Conv.CategoryBrush));
        badge.Bind(Visual.IsVisibleProperty, ItemBinding("Category", Conv.NotEmpty));

        var text = new TextBlock
        {
            FontSize = fontSize,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush.Parse("#2D3748")
        };
        text.Bind(TextBlock.TextProperty, ItemBinding("Category", Conv.CleanCategory));
        badge.Child = text;
        return badge;
    }

    /// <summary>
    /// Visibility binds IsHighPriority with no converter, so that property must be a bool for the
    /// icon to toggle.
    /// </summary>
    private static MaterialIcon ImportanceIcon(double size, Thickness margin)
    {
        var icon = new MaterialIcon
        {
            Kind = MaterialIconKind.AlertCircle,
            Foreground = Brush.Parse("#D32F2F"),
            Width = size,
            Height = size,
            Margin = margin
        };
        icon.Bind(Visual.IsVisibleProperty, ItemBinding("IsHighPriority"));
        return icon;
    }

    /// <summary>
    /// Each layout calls this for its own instance, because one control cannot sit in two parents.
    /// Both instances carry the "sender" class and the theme's primary text brush.
    /// </summary>
    private static TextBlock SenderText()
    {
        var sender = new TextBlock
        {
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        sender.Classes.Add("sender");
        sender.Bind(TextBlock.TextProperty, ItemBinding("From", Conv.SenderName));
        BindResource(sender, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        return sender;
    }

    /// <summary>
    /// Shared by both layouts: a Run bound to Preview that is appended after a literal separator
    /// run.
    /// </summary>
    private static Run PreviewRun()
    {
        var run = new Run();
        run.Bind(Run.TextProperty, ItemBinding("Preview"));
        return run;
    }

    /// <summary>
    /// Returns a new, unattached tree on every call. Its bindings only resolve once the tree gets a
    /// message item as DataContext and a ListBox ancestor.
    /// </summary>
    private static Control BuildMessageRow()
    {
        // A transparent background, unlike a null one, makes the whole row area hit-testable, so
        // right-clicks and pointer events land anywhere in the row, gaps included.
        var root = new Grid { MinHeight = 50, Background = Brushes.Transparent };
        // The "!" negates IsRead, so the "unread" class is present exactly when the message is
        // unread.
        root.BindClass("unread", new Binding("!IsRead"), null);

        // Commands are added in this order and all resolve under EmailListVM. Every entry is added
        // for every row, whatever the message's state.
        var menu = new ContextMenu();
        menu.Items.Add(RowMenuItem("Reply", "ReplyCommand"));
        menu.Items.Add(RowMenuItem("Edit draft", "EditDraftCommand"));
        menu.Items.Add(RowMenuItem("Delete", "DeleteEmailCommand"));
        menu.Items.Add(RowMenuItem("Move to Junk", "MarkAsSpamCommand"));
        menu.Items.Add(RowMenuItem("Not junk", "NotJunkCommand"));
        menu.Items.Add(RowMenuItem("Block sender…", "BlockSenderCommand"));
        menu.Items.Add(RowMenuItem("File to Vault…", "FileCommand"));
        root.ContextMenu = menu;

        // Added first, so the unread bar and content, added later to the same Grid cell, draw
        // above it. Its bottom-only 1-pixel border, coloured from DividerBrush, separates one row
        // from the next.
        var rowBackground = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        rowBackground.Classes.Add("rowbg");
        BindResource(rowBackground, Border.BorderBrushProperty, "DividerBrush");
        root.Children.Add(rowBackground);

        // Nothing here gives the bar a background, so how it looks comes entirely from whatever
        // targets its "unreadbar" class.
        var unreadBar = new Border { Width = 4, HorizontalAlignment = HorizontalAlignment.Left };
        unreadBar.Classes.Add("unreadbar");
        root.Children.Add(unreadBar);

        // Auto,*,Auto puts the checkbox and avatar on the left, lets the middle take the remaining
        // width, and sizes the trailing date panel to its content.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 8, 0, 8)
        };
        root.Children.Add(content);

        // Selection box and avatar
        var leading = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, 2, 0, 0)
        };
        content.Children.Add(leading);

        // MinWidth 0 overrides any minimum width a theme sets, so the box takes only its own
        // content width.
        var check = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            MinWidth = 0
        };
        // IsChecked on a toggle button binds two-way by default, so clicking writes back to the
        // item's IsChecked.
        check.Bind(CheckBox.IsCheckedProperty, ItemBinding("IsChecked"));
        // CommandParameter is left unset, so this command receives null rather than the row item,
        // unlike the menu and action buttons.
        check.Bind(Button.CommandProperty, ListCommand("CheckedChangedCommand"));
        leading.Children.Add(check);

        // A CornerRadius of half the 32-pixel size turns the square into a circle. Both its fill
        // and its letter are derived from From.
        var avatar = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16)
        };
        avatar.Bind(Border.BackgroundProperty, ItemBinding("From", Conv.AvatarBrush));
        var initial = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initial.Bind(TextBlock.TextProperty, ItemBinding("From", Conv.SenderInitial));
        avatar.Child = initial;
        leading.Children.Add(avatar);

        // Narrow layout: two stacked lines
        var narrow = new StackPanel
        {
            Margin = new Thickness(12, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        Grid.SetColumn(narrow, 1);
        narrow.Classes.Add("narrowline");
        content.Children.Add(narrow);

        // Icon, sender, badge: the star column lets the sender stretch and trim with an ellipsis
        // while the badge stays pinned right.
        var narrowHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        narrow.Children.Add(narrowHeader);

        narrowHeader.Children.Add(ImportanceIcon(15, new Thickness(0, 0, 5, 0)));

        var narrowSender = SenderText();
        Grid.SetColumn(narrowSender, 1);
        narrowHeader.Children.Add(narrowSender);

        var narrowBadge = CategoryBadge(new Thickness(6, 0, 0, 0), 10.5);
        Grid.SetColumn(narrowBadge, 2);
        narrowHeader.Children.Add(narrowBadge);

        // Account label, gap, subject, separator and preview are Runs in one TextBlock, so they
        // flow as a single line and are trimmed together at its end.
        var narrowLine = new TextBlock
        {
            FontSize = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        BindResource(narrowLine, TextBlock.ForegroundProperty, "TextMutedBrush");

        var accountRun = new Run { FontSize = 11 };
        accountRun.Bind(Run.TextProperty, ItemBinding("AccountLabel"));
        accountRun.Bind(TextElement.ForegroundProperty, ItemBinding("AccountColor", Conv.HexBrush));
        narrowLine.Inlines.Add(accountRun);

        var gapRun = new Run();
        // The gap's text is computed from ShowAccountTag by the converter rather than from the
        // label.
        gapRun.Bind(Run.TextProperty, ItemBinding("ShowAccountTag", Conv.AccountTagGap));
        narrowLine.Inlines.Add(gapRun);

        var subjectRun = new Run();
        subjectRun.Bind(Run.TextProperty, ItemBinding("Subject"));
        BindResource(subjectRun, TextElement.ForegroundProperty, "TextPrimaryBrush");
        // The subject alone takes the primary brush, and its weight follows unread state through
        // BoolBold, while the rest of the line keeps the muted brush.
        subjectRun.Bind(TextElement.FontWeightProperty, ItemBinding("!IsRead", Conv.BoolBold));
        narrowLine.Inlines.Add(subjectRun);

        narrowLine.Inlines.Add(new Run { Text = "  -  " });
        narrowLine.Inlines.Add(PreviewRun());
        narrow.Children.Add(narrowLine);

        // Wide layout: one line with columns
        var wide = new StackPanel
        {
            Margin = new Thickness(14, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 6
        };
        Grid.SetColumn(wide, 1);
        wide.Classes.Add("wideline");
        content.Children.Add(wide);

        // Columns hold, in order: sender column, category badge, reminder badge, filed badge,
        // subject, and preview. Only the preview column is star-sized, so it absorbs the remaining
        // width.
        var wideHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,*") };
        wide.Children.Add(wideHeader);

        var senderColumn = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Width follows the ListBox's Bounds.Width through Conv.SenderColumn, so the sender column
        // is recomputed whenever the list is resized.
        senderColumn.Bind(Layoutable.WidthProperty, ListBinding("Bounds.Width", Conv.SenderColumn));
        wideHeader.Children.Add(senderColumn);

        var wideImportance = ImportanceIcon(16, new Thickness(0, 0, 6, 0));
        ToolTip.SetTip(wideImportance, "High importance");
        senderColumn.Children.Add(wideImportance);

        senderColumn.Children.Add(SenderText());

        // MaxWidth 170 trims long account labels. The tooltip bound to the same label shows the
        // full text.
        var accountTag = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 170,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        accountTag.Bind(TextBlock.TextProperty, ItemBinding("AccountLabel"));
        accountTag.Bind(TextBlock.ForegroundProperty, ItemBinding("AccountColor", Conv.HexBrush));
        // FallbackValue false keeps the tag hidden whenever ShowAccountTag cannot be resolved on
        // the item.
        accountTag.Bind(Visual.IsVisibleProperty, new Binding("ShowAccountTag") { FallbackValue = false });
        accountTag.Bind(ToolTip.TipProperty, ItemBinding("AccountLabel"));
        senderColumn.Children.Add(accountTag);

        var wideBadge = CategoryBadge(new Thickness(0, 0, 10, 0), 11);
        Grid.SetColumn(wideBadge, 1);
        wideHeader.Children.Add(wideBadge);

        // Shown only when HasDeadline is true. Its border, icon and text all take ReminderColor,
        // while the fill takes ReminderBackground, each converted from a hex string.
        var reminderBadge = new Border
        {
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1)
        };
        Grid.SetColumn(reminderBadge, 2);
        reminderBadge.Classes.Add("badge");
        reminderBadge.Bind(Visual.IsVisibleProperty, ItemBinding("HasDeadline"));
        reminderBadge.Bind(Border.BackgroundProperty, ItemBinding("ReminderBackground", Conv.HexBrush));
        reminderBadge.Bind(Border.BorderBrushProperty, ItemBinding("ReminderColor", Conv.HexBrush));
        var reminderContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var reminderIcon = new MaterialIcon { Kind = MaterialIconKind.ClockOutline, Width = 12, Height = 12 };
        // MaterialIcon is a TemplatedControl, so its colour is set through
        // TemplatedControl.ForegroundProperty.
        reminderIcon.Bind(TemplatedControl.ForegroundProperty, ItemBinding("ReminderColor", Conv.HexBrush));
        reminderContent.Children.Add(reminderIcon);
        var reminderText = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        reminderText.Bind(TextBlock.TextProperty, ItemBinding("DeadlineKind"));
        reminderText.Bind(TextBlock.ForegroundProperty, ItemBinding("ReminderColor", Conv.HexBrush));
        reminderContent.Children.Add(reminderText);
        reminderBadge.Child = reminderContent;
        wideHeader.Children.Add(reminderBadge);

        var filedBadge = new Border
        {
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1)
        };
        Grid.SetColumn(filedBadge, 3);
        filedBadge.Classes.Add("badge");
        // As with the account tag, a failed IsFiled lookup falls back to hidden.
        filedBadge.Bind(Visual.IsVisibleProperty, new Binding("IsFiled") { FallbackValue = false });
        filedBadge.Bind(ToolTip.TipProperty, ItemBinding("FiledTooltip"));
        filedBadge.Bind(Border.BackgroundProperty, ItemBinding("FiledBackground", Conv.HexBrush));
        filedBadge.Bind(Border.BorderBrushProperty, ItemBinding("FiledColor", Conv.HexBrush));
        var filedContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var filedCode = new TextBlock { FontSize = 11, FontWeight = FontWeight.Bold };
        filedCode.Bind(TextBlock.TextProperty, ItemBinding("FiledCode"));
        filedCode.Bind(TextBlock.ForegroundProperty, ItemBinding("FiledColor", Conv.HexBrush));
        filedContent.Children.Add(filedCode);
        var filedName = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            MaxWidth = 160,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        filedName.Bind(TextBlock.TextProperty, ItemBinding("FiledName"));
        filedName.Bind(TextBlock.ForegroundProperty, ItemBinding("FiledColor", Conv.HexBrush));
        filedContent.Children.Add(filedName);
        filedBadge.Child = filedContent;
        wideHeader.Children.Add(filedBadge);

        // MaxWidth 300 caps the subject so a long one cannot push the preview column out of view.
        var subject = new TextBlock
        {
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 300
        };
        Grid.SetColumn(subject, 4);
        subject.Classes.Add("subject");
        subject.Bind(TextBlock.TextProperty, ItemBinding("Subject"));
        BindResource(subject, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        wideHeader.Children.Add(subject);

        // The separator and preview share one TextBlock in the star column, so both are trimmed as
        // one ellipsised line.
        var preview = new TextBlock
        {
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0)
        };
        Grid.SetColumn(preview, 5);
        BindResource(preview, TextBlock.ForegroundProperty, "TextMutedBrush");
        preview.Inlines.Add(new Run { Text = "  -  " });
        preview.Inlines.Add(PreviewRun());
        wideHeader.Children.Add(preview);

        var attachments = new ItemsControl
        {
            ItemsPanel = AttachmentItemsPanel,
            ItemTemplate = AttachmentChipTemplate
        };
        // Attachments supplies the chips, but visibility is driven separately by HasAttachments.
        attachments.Bind(ItemsControl.ItemsSourceProperty, ItemBinding("Attachments"));
        attachments.Bind(Visual.IsVisibleProperty, ItemBinding("HasAttachments"));
        wide.Children.Add(attachments);

        // Date, swapped for quick actions on hover
        var trailing = new Panel
        {
            Height = 28,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(trailing, 2);
        content.Children.Add(trailing);

        var date = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        date.Classes.Add("date");
        date.Bind(TextBlock.TextProperty, ItemBinding("ReceivedDate", Conv.ShortDate));
        BindResource(date, TextBlock.ForegroundProperty, "TextMutedBrush");
        trailing.Children.Add(date);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        actions.Classes.Add("actions");
        trailing.Children.Add(actions);

        actions.Children.Add(RowActionButton("Delete", "DeleteEmailCommand", MaterialIconKind.TrashCanOutline));

        // Visibility is bound to IsRead here and to !IsRead below, so exactly one of the two
        // read-state buttons shows, while Delete always does.
        var markUnread = RowActionButton("Mark as unread", "MarkAsUnreadCommand", MaterialIconKind.EmailMarkAsUnread);
        markUnread.Bind(Visual.IsVisibleProperty, ItemBinding("IsRead"));
        actions.Children.Add(markUnread);

        var markRead = RowActionButton("Mark as read", "MarkAsReadCommand", MaterialIconKind.EmailOpenOutline);
        markRead.Bind(Visual.IsVisibleProperty, ItemBinding("!IsRead"));
        actions.Children.Add(markRead);

        return root;
    }
}
