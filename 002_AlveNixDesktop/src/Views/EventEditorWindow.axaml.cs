using Avalonia.Controls;
using Avalonia.Input;
using AlveNix.Core.Models.Calendar;
using AlveNix.Core.ViewModels;

namespace AlveNix.Desktop.Views;

public partial class EventEditorWindow : Window
{
    /// <summary>
    /// Set before a save or delete closes the window, so the Closing handler below skips the Cancel
    /// command.
    /// </summary>
    public bool ClosedByViewModel { get; set; }

    /// <summary>
    /// The display order here is the picker's order, and each hex must parse with Color.Parse.
    /// </summary>
    private static readonly (string Name, string Hex)[] Colours =
    [
        ("Blue", "#1A73E8"), ("Red", "#EA4335"), ("Green", "#34A853"),
        ("Dark Green", "#0B8043"), ("Yellow", "#FBBC05"), ("Purple", "#9334E6"),
        ("Sky Blue", "#4285F4"),
    ];

    public EventEditorWindow()
    {
        InitializeComponent();

        // Colour swatches — code-behind, since a ComboBox list-item template
        // can't easily carry a swatch brush from an anonymous object.
        var picker = this.FindControl<ComboBox>("ColorPicker")!;
        picker.ItemsSource = Colours.Select(c =>
        {
            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Tag = c.Hex };
            row.Children.Add(new Border
            {
                Width = 12, Height = 12, CornerRadius = new Avalonia.CornerRadius(6),
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(c.Hex)),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            });
            row.Children.Add(new TextBlock { Text = c.Name, Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(c.Hex)) });
            return row;
        }).ToList();

        // Keep the swatch picker and the view model's SelectedColor hex in step:
        // a picked swatch writes its hex back, and a new view model pre-selects
        // the swatch matching its stored colour.
        picker.SelectionChanged += (_, _) =>
        {
            // Only rows built below, which carry their hex in Tag, write back. A cleared selection
            // leaves SelectedColor unchanged.
            if (DataContext is EventComposeViewModel vm &&
                picker.SelectedItem is Control { Tag: string hex })
                vm.SelectedColor = hex;
        };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not EventComposeViewModel vm) return;
            // Tag holds the hex string. The match ignores case, so "#1a73e8" still selects Blue. A
            // stored colour not in the list leaves no swatch selected.
            picker.SelectedItem = picker.ItemsSource!.OfType<Control>()
                .FirstOrDefault(c => string.Equals(c.Tag as string, vm.SelectedColor, StringComparison.OrdinalIgnoreCase));
        };

        // Enter in the attendee directory box runs the same directory lookup as the
        // Search button.
        AttendeeSearch.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // The CanExecute check keeps Enter from running a search the Search button would have
            // disabled.
            if (DataContext is EventComposeViewModel vm && vm.SearchAttendeesCommand.CanExecute(null))
                vm.SearchAttendeesCommand.Execute(null);
        };

        // External close (save / delete) goes through ClosedByViewModel so the
        // Closing handler doesn't needlessly send a Cancel.
        Closing += (_, _) =>
        {
            // Clicking the Cancel button routes through the view model, which is expected to close
            // the window. Closing the window any other way (title bar, Alt+F4) lands here with the
            // flag unset, so it runs the same Cancel path; the CanExecute guard keeps a disabled
            // Cancel from running.
            if (!ClosedByViewModel && DataContext is EventComposeViewModel vm && vm.CancelCommand.CanExecute(null))
                vm.CancelCommand.Execute(null);
        };
    }
}
