/*
 * Loads the window's markup, takes its view model from the app's service container, and wires
 * Enter in the question box to the view model's ask command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using AlveNix.Core.Records;
using AlveNix.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace AlveNix.Desktop.Views;

public partial class AskTelnotorWindow : Window
{
    public AskTelnotorWindow()
    {
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        // GetRequiredService throws if no AskTelnotorViewModel is registered.
        DataContext = DesktopServices.Services.GetRequiredService<AskTelnotorViewModel>();

        // Enter inside the question box runs the ask.
        this.FindControl<TextBox>("QuestionBox")!.KeyDown += (_, e) =>
        {
            // Skips the call when CanExecute refuses it or the DataContext has been replaced by
            // another type.
            if (e.Key == Key.Enter &&
                DataContext is AskTelnotorViewModel vm &&
                vm.AskCommand.CanExecute(null))
                vm.AskCommand.Execute(null);
        };
    }
}
