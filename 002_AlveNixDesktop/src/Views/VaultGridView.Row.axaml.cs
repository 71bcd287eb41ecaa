/*
 * Builds the visual tree for one row of the vault grid entirely in code. The row is a seven-column
 * Grid: the first column stacks the subject, the status tags, the sender and recipients, and a
 * preview line, and each remaining column holds one bound text cell. Every text and visibility
 * value is a binding resolved against the row's data context, so the same construction works for
 * any record placed in it. Context menu items take their commands from the enclosing ListBox's
 * DataContext and take the row's data context as their parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AlveNix.Core.Records;
using AlveNix.Desktop.Services;
using Material.Icons;

namespace AlveNix.Desktop.Views;

/// <summary>
/// Right-pane grid view over a VaultRecord collection. Each row shows the
/// subject with its status tags, two detail lines and six data columns.
/// The row's context menu binds to the commands of the list's view model
/// and passes the row's record as the command parameter.
/// </summary>
public partial class VaultGridView : UserControl
{
    private static Control BuildRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3*,2*,110,1.6*,110,80,40"),
            Margin = new Thickness(0, 4, 0, 4),
        };

        var menu = new ContextMenu();
        menu.Items.Add(CreateMenuItem("Open message", "OpenMessageCommand"));
        menu.Items.Add(CreateMenuItem("Open in Vault", "OpenInVaultCommand"));
        menu.Items.Add(CreateMenuItem("Unfile…", "UnfileCommand"));
        row.ContextMenu = menu;

        var details = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(6, 0, 6, 0),
        };
        // No Grid.Column is set on details, so it sits in column 0, the 3* column.
        row.Children.Add(details);

        var headline = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        details.Children.Add(headline);

        var subject = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subject.Bind(TextBlock.TextProperty, new Binding("Subject"));
        headline.Children.Add(subject);

        var alertText = new TextBlock
        {
            FontSize = 10,
            Foreground = ErrorBrush,
        };
        alertText.Bind(TextBlock.TextProperty, new Binding("AlertLabel"));
        // Each tag is shown only while its boolean path is true. The alert tag's text is also
        // bound, so its label changes with the record.
        headline.Children.Add(CreateTag(0xFFFCE8E6, "HasAlert", alertText));

        var heldText = new TextBlock
        {
            Text = "Held",
            FontSize = 10,
            Foreground = Brush(0xFFB06000),
        };
        headline.Children.Add(CreateTag(0xFFFEF7E0, "IsHeld", heldText));

        var archivedText = new TextBlock
        {
            Text = "Archived",
            FontSize = 10,
            Foreground = MutedBrush,
        };
        headline.Children.Add(CreateTag(0xFFF1F3F4, "IsArchived", archivedText));

        var addressLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        details.Children.Add(addressLine);

        var sender = new TextBlock
        {
            FontSize = 11,
            Foreground = MutedBrush,
        };
        sender.Bind(TextBlock.TextProperty, new Binding("SenderDisplay"));
        addressLine.Children.Add(sender);

        var recipients = new TextBlock
        {
            FontSize = 11,
            Foreground = MutedBrush,
        };
        recipients.Bind(TextBlock.TextProperty, new Binding("RecipientsDisplay"));
        // The recipients text is hidden when HasRecipients is false, leaving the sender alone on
        // the line.
        recipients.Bind(Visual.IsVisibleProperty, new Binding("HasRecipients"));
        addressLine.Children.Add(recipients);

        var preview = new TextBlock
        {
            FontSize = 11,
            Foreground = Brush(0xFF80868B),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        preview.Bind(TextBlock.TextProperty, new Binding("Preview"));
        // The preview line is hidden when HasPreview is false, which removes it from the details
        // stack.
        preview.Bind(Visual.IsVisibleProperty, new Binding("HasPreview"));
        details.Children.Add(preview);

        var correspondent = CreateCell(1, "Correspondent");
        correspondent.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(correspondent);

        var date = CreateCell(2, "DateDisplay");
        date.FontSize = 12;
        row.Children.Add(date);

        var folder = CreateCell(3, "FolderPath");
        folder.FontSize = 12;
        folder.TextTrimming = TextTrimming.CharacterEllipsis;
        // The folder cell trims long paths with an ellipsis, so the tooltip shows the full path.
        folder.Bind(ToolTip.TipProperty, new Binding("FolderPath"));
        row.Children.Add(folder);

        var filedAt = CreateCell(4, "FiledAtDisplay");
        filedAt.FontSize = 12;
        row.Children.Add(filedAt);

        var size = CreateCell(5, "SizeDisplay");
        size.FontSize = 12;
        row.Children.Add(size);

        var attachments = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(attachments, 6);
        attachments.Bind(TextBlock.TextProperty, new Binding("AttachmentsDisplay"));
        // The visibility binding uses the same AttachmentsDisplay path as the text, passed through
        // Conv.NotEmpty.
        attachments.Bind(Visual.IsVisibleProperty, new Binding("AttachmentsDisplay") { Converter = Conv.NotEmpty });
        row.Children.Add(attachments);

        return row;
    }

    private static MenuItem CreateMenuItem(string header, string commandName)
    {
        var item = new MenuItem { Header = header };
        // The path becomes, for example, "DataContext.OpenMessageCommand". The source is found by
        // walking up the logical tree to the nearest ListBox, because the menu opens in a popup
        // that is outside the row's visual tree.
        item.Bind(MenuItem.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ListBox),
                Tree = TreeType.Logical,
            },
        });
        // A path-less Binding yields the data context itself, so the command receives the row's
        // record.
        item.Bind(MenuItem.CommandParameterProperty, new Binding());
        return item;
    }

    private static Border CreateTag(uint background, string visibilityPath, Control content)
    {
        var tag = new Border
        {
            Background = Brush(background),
            Child = content,
        };
        // The "tag" class lets stylesheets target these borders as a group.
        tag.Classes.Add("tag");
        tag.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return tag;
    }

    private static TextBlock CreateCell(int column, string path)
    {
        var cell = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
        };
        // Column placement uses the Grid attached property, so the cell must be added to a Grid
        // for it to take effect.
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        return cell;
    }

    /// <summary>
    /// The uint is read as 0xAARRGGBB, so a leading FF means fully opaque.
    /// </summary>
    private static IBrush Brush(uint argb) => new ImmutableSolidColorBrush(argb);
}
