/*
 * Builds the compose window's item templates in code: a sender row with a round avatar, name and
 * email; a text line indented by its level; a clickable suggestion card; and a wrapping items
 * panel. Each Create method wraps its Build method in a FuncDataTemplate, so every item gets a
 * fresh control tree whose bindings resolve by property name against that item's DataContext.
 * Brushes come from resource observables rather than fixed colours, so the controls follow
 * resource changes such as a theme switch. The suggestion card sends its click to the window view
 * model's ApplyTemplateCommand, passing the clicked item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using Material.Styles.Assists;
using AlveNix.Core.Services;
using AlveNix.Core.ViewModels;

namespace AlveNix.Desktop.Views;

public partial class ComposeWindow : Window
{
    /// <summary>
    /// The template lambda ignores both the item and the namescope, so the same tree shape is built
    /// for any item type and only the bindings read its data.
    /// </summary>
    private static FuncDataTemplate<object> CreateSenderItemTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildSenderItem());

    private static Control BuildSenderItem()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(2, 3, 2, 3),
        };

        // A corner radius of half the 30 px size turns the border into a circle.
        var avatar = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(15),
        };
        // Binding to the resource observable re-reads the brush whenever the resource lookup
        // changes, unlike a one-time lookup.
        avatar.Bind(Border.BackgroundProperty, avatar.GetResourceObservable("SelectedBackgroundBrush"));

        var initial = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        initial.Bind(TextBlock.TextProperty, new Binding("DisplayName") { Converter = Conv.SenderInitial });
        initial.Bind(TextBlock.ForegroundProperty, initial.GetResourceObservable("ThemePrimaryBrush"));
        avatar.Child = initial;
        row.Children.Add(avatar);

        var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        var name = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 13 };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        details.Children.Add(name);

        var address = new TextBlock { FontSize = 12, Opacity = 0.7 };
        address.Bind(TextBlock.TextProperty, new Binding("Email"));
        details.Children.Add(address);

        row.Children.Add(details);
        return row;
    }

    private static FuncDataTemplate<object> CreateIndentedLineTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildIndentedLine());

    private static Control BuildIndentedLine()
    {
        var line = new TextBlock();
        line.Bind(TextBlock.TextProperty, new Binding("Text"));
        // The margin is not set here but derived from the item's Level through Conv.IndentMargin,
        // so all indentation rules live in that converter.
        line.Bind(Layoutable.MarginProperty, new Binding("Level") { Converter = Conv.IndentMargin });
        return line;
    }

    private static FuncDataTemplate<object> CreateSuggestionCardTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildSuggestionCard());

    private static Control BuildSuggestionCard()
    {
        var card = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(14),
            Cursor = new Cursor(StandardCursorType.Hand),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
        };
        card.Bind(TemplatedControl.BackgroundProperty, card.GetResourceObservable("CardBackgroundBrush"));
        card.Bind(TemplatedControl.ForegroundProperty, card.GetResourceObservable("TextPrimaryBrush"));
        card.Bind(TemplatedControl.BorderBrushProperty, card.GetResourceObservable("DividerBrush"));
        // Depth0 removes the Material shadow, leaving the one-pixel divider border as the card's
        // only outline.
        ShadowAssist.SetShadowDepth(card, ShadowDepth.Depth0);
        // Inside the template the DataContext is the suggestion item, so the command is reached by
        // walking up to the enclosing Window and reading ApplyTemplateCommand from the Window's
        // DataContext; with no Window ancestor the binding yields no command.
        card.Bind(Button.CommandProperty, new Binding("DataContext.ApplyTemplateCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        });
        // An empty Binding passes the whole item as the parameter, which tells the command which
        // suggestion was clicked.
        card.Bind(Button.CommandParameterProperty, new Binding());

        var content = new StackPanel { Spacing = 6 };

        var title = new TextBlock { FontWeight = FontWeight.Bold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("ThemePrimaryBrush"));
        content.Children.Add(title);

        var body = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        body.Bind(TextBlock.TextProperty, new Binding("Body"));
        content.Children.Add(body);

        card.Content = content;
        return card;
    }

    /// <summary>
    /// A new WrapPanel is made for each items control that uses this template, placing items 8 px
    /// apart on a line and 6 px between wrapped lines.
    /// </summary>
    private static FuncTemplate<Panel?> CreateWrapItemsPanel() =>
        new FuncTemplate<Panel?>(() => new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 6,
        });
}
