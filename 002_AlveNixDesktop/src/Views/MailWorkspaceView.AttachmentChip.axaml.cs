/*
 * Builds the attachment strip's visuals in code rather than markup: a wrapping items panel and a
 * data template that creates one bordered chip per attachment, with a document icon and a trimmed
 * file name. Every colour comes from named theme resources through resource observables, so chips
 * pick up brushes once they are in the tree and follow later resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using AlveNix.Core.Models;
using AlveNix.Core.Services;
using AlveNix.Core.ViewModels;

using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
namespace AlveNix.Desktop.Views;

public partial class MailWorkspaceView : UserControl
{
    /// <summary>Loads MailWorkspaceView.axaml: the view's resources and styles.</summary>
    private void LoadXaml()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Shared across instances; the factory builds a fresh WrapPanel whenever a panel is requested,
    /// so chips flow onto new rows.
    /// </summary>
    private static readonly FuncTemplate<Panel?> AttachmentItemsPanel =
        new(() => new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 4
        });

    private static readonly FuncDataTemplate<object> AttachmentChipTemplate =
        new((item, scope) => CreateAttachmentChip());

    private static Control CreateAttachmentChip()
    {
        var icon = new MaterialIcon
        {
            Kind = MaterialIconKind.FileDocumentOutline,
            Width = 14,
            Height = 14
        };
        icon.Bind(MaterialIcon.ForegroundProperty, icon.GetResourceObservable("TextSecondaryBrush"));

        var name = new TextBlock
        {
            FontSize = 11,
            MaxWidth = 150,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // A path-only binding resolves against the chip's DataContext, which is the attachment
        // item the template renders.
        name.Bind(TextBlock.TextProperty, new Binding("FileName"));
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextSecondaryBrush"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(icon);
        content.Children.Add(name);

        var chip = new Border
        {
            Height = 24,
            Padding = new Thickness(6, 0, 6, 0),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Child = content
        };
        // The border brush and the background both read from theme resources.
        chip.Bind(Border.BorderBrushProperty, chip.GetResourceObservable("DividerBrush"));
        chip.Bind(Border.BackgroundProperty, chip.GetResourceObservable("CardBackgroundBrush"));

        return chip;
    }
}
