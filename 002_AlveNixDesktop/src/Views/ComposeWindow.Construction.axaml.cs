/*
 * Builds the compose window: the constructor loads the window's markup and then wires it up, and a
 * shared builder makes the row used by both templates for the sending-account list, so drop-down
 * items and the selected account look the same.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using AlveNix.Core.Models;
using AlveNix.Core.Services;

namespace AlveNix.Desktop.Views;

public partial class ComposeWindow : Window
{
    // Row shown for each sending account in the drop-down list.
    private static readonly IDataTemplate FromAccountItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildFromAccountRow());

    // Row shown for the currently selected sending account.
    private static readonly IDataTemplate FromAccountSelectionTemplate =
        new FuncDataTemplate<object>((_, _) => BuildFromAccountRow());

    public ComposeWindow()
    {
        InitializeComponent();
        // Wiring runs only after the markup has been loaded into this window.
        WireUp();
    }

    private void InitializeComponent()
    {
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Each call makes a new control tree, and its bindings have no explicit source, so they
    /// resolve against the DataContext of the account object the template is shown for.
    /// </summary>
    private static Control BuildFromAccountRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10d,
            Margin = new Thickness(2d, 3d, 2d, 3d)
        };

        // Width and height of 30 with a corner radius of 15 make the avatar a circle.
        var avatar = new Border
        {
            Width = 30d,
            Height = 30d,
            CornerRadius = new CornerRadius(15d)
        };
        // Using a resource observable rather than a fixed brush lets the avatar colour follow
        // resource changes once the row is in the visual tree.
        avatar.Bind(Border.BackgroundProperty, avatar.GetResourceObservable("SelectedBackgroundBrush"));

        var initial = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13d,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The avatar text is DisplayName passed through Conv.SenderInitial, not the full name.
        initial.Bind(TextBlock.TextProperty, new Binding("DisplayName") { Converter = Conv.SenderInitial });
        initial.Bind(TextBlock.ForegroundProperty, initial.GetResourceObservable("ThemePrimaryBrush"));
        avatar.Child = initial;
        row.Children.Add(avatar);

        var details = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13d
        };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        details.Children.Add(name);

        var address = new TextBlock
        {
            FontSize = 12d,
            Opacity = 0.7
        };
        // The address line is smaller and at 0.7 opacity, so it reads as secondary to the name
        // above it.
        address.Bind(TextBlock.TextProperty, new Binding("EmailAddress"));
        details.Children.Add(address);

        row.Children.Add(details);
        return row;
    }
}
