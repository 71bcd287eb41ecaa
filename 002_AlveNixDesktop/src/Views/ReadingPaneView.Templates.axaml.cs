/*
 * Builds in code the templates the reading pane uses for message cards, the attachment list panel
 * and attachment buttons. Each factory returns a Func-based template that creates a fresh control
 * tree whenever it is applied. Text is bound by reflection to the item's property names. Colours
 * come either from theme resources or from fixed hex values. Attachment buttons take their command
 * from the window's data context and pass the attachment item itself as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Material.Icons;
using Material.Icons.Avalonia;
using System;
using System.IO;

namespace AlveNix.Desktop.Views;

public partial class ReadingPaneView : UserControl
{
    /// <summary>
    /// Binding to GetResourceObservable, rather than reading the resource once, lets the property
    /// follow later changes to the resource, such as a theme switch. It also picks up the value
    /// once the control joins a tree that defines the key.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }

    private static IDataTemplate CreateMessageCardTemplate()
    {
        // Builds a bordered card with the subject above a horizontal row of sender and date. The
        // property names are resolved by reflection, so a missing Subject, From or Date only shows
        // up at runtime.
        return new FuncDataTemplate<object>((item, scope) =>
        {
            var card = new Border();
            BindResource(card, Border.BackgroundProperty, "BackgroundLightBrush");
            BindResource(card, Border.BorderBrushProperty, "DividerBrush");
            card.BorderThickness = new Thickness(1);
            card.CornerRadius = new CornerRadius(6);
            card.Margin = new Thickness(0, 0, 0, 8);
            card.Padding = new Thickness(12);

            var content = new StackPanel { Spacing = 6 };
            card.Child = content;

            var subject = new TextBlock();
            subject.Bind(TextBlock.TextProperty, new ReflectionBinding("Subject"));
            subject.TextWrapping = TextWrapping.Wrap;
            subject.FontWeight = FontWeight.SemiBold;
            // Unlike the card's background and border, the text colours here are fixed, so they do
            // not change with the theme resources.
            subject.Foreground = new ImmutableSolidColorBrush(Color.Parse("#2D3748"));
            subject.FontSize = 13;
            content.Children.Add(subject);

            var details = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 15 };
            content.Children.Add(details);

            var from = new TextBlock();
            from.Bind(TextBlock.TextProperty, new ReflectionBinding("From"));
            from.FontSize = 12;
            from.Foreground = new ImmutableSolidColorBrush(Color.Parse("#4A5568"));
            details.Children.Add(from);

            var date = new TextBlock();
            date.Bind(TextBlock.TextProperty, new ReflectionBinding("Date"));
            date.FontSize = 12;
            date.Foreground = new ImmutableSolidColorBrush(Color.Parse("#4A5568"));
            details.Children.Add(date);

            return card;
        });
    }

    private static ITemplate<Panel> CreateAttachmentsPanelTemplate()
    {
        // A new WrapPanel is made each time the template is applied. Attachments run across in a
        // line and wrap, with 10 px between items and 8 px between lines.
        return new FuncTemplate<Panel>(() => new WrapPanel
        {
            ItemSpacing = 10,
            LineSpacing = 8
        });
    }

    private static IDataTemplate CreateAttachmentTemplate()
    {
        return new FuncDataTemplate<object>((item, scope) =>
        {
            var button = new Button();
            button.Classes.Add("plain");
            button.Padding = new Thickness(12, 8, 12, 8);
            button.Cursor = new Cursor(StandardCursorType.Hand);
            BindResource(button, Button.BackgroundProperty, "CardBackgroundBrush");
            BindResource(button, Button.BorderBrushProperty, "DividerBrush");
            button.BorderThickness = new Thickness(1);
            button.CornerRadius = new CornerRadius(10);
            ToolTip.SetTip(button, "Save attachment");
            // The item is this button's own data context, so the command is found on the
            // DataContext of the nearest ancestor Window instead. Until the button sits under a
            // Window, this binding has nothing to resolve against.
            button.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.DownloadAttachmentCommand")
                { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } });
            // "." binds the whole attachment item, so the command receives the attachment that was
            // clicked.
            button.Bind(Button.CommandParameterProperty, new ReflectionBinding("."));

            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            button.Content = row;

            var fileIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.File,
                Width = 24,
                Height = 24
            };
            BindResource(fileIcon, MaterialIcon.ForegroundProperty, "ThemePrimaryBrush");
            row.Children.Add(fileIcon);

            var info = new StackPanel();
            row.Children.Add(info);

            var name = new TextBlock();
            name.Bind(TextBlock.TextProperty, new ReflectionBinding("FileName"));
            name.FontWeight = FontWeight.SemiBold;
            name.FontSize = 13;
            // Long file names are capped at 220 px and cut with an ellipsis, so they cannot widen
            // the button.
            name.MaxWidth = 220;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            BindResource(name, TextBlock.ForegroundProperty, "TextPrimaryBrush");
            info.Children.Add(name);

            var size = new TextBlock();
            size.Bind(TextBlock.TextProperty, new ReflectionBinding("FileSize") { Converter = Conv.FileSize });
            size.FontSize = 12;
            BindResource(size, TextBlock.ForegroundProperty, "TextMutedBrush");
            info.Children.Add(size);

            var downloadIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.Download,
                Width = 18,
                Height = 18
            };
            BindResource(downloadIcon, MaterialIcon.ForegroundProperty, "TextSecondaryBrush");
            // The trailing download icon uses the secondary text brush, which sets it apart from
            // the primary-coloured file icon at the start of the row.
            row.Children.Add(downloadIcon);

            return button;
        });
    }
}
