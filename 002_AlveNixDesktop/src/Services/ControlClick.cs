using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace AlveNix.Desktop.Services;

/// <summary>
/// Treats Ctrl+left click as a right click. The press is swallowed in the tunnel phase on
/// the TopLevel, and on release a ContextRequested event is raised from the clicked element,
/// so context menus open as they would for a right click.
/// </summary>
public static class ControlClick
{
    // Set by a Ctrl+left press; the gesture completes on the next release.
    private static bool _pending;

    public static void Register()
    {
        // Tunnel handlers on the TopLevel see the press before any control does, so marking it
        // handled keeps it from acting as a left click.
        InputElement.PointerPressedEvent.AddClassHandler<TopLevel>(OnPressed, RoutingStrategies.Tunnel);
        InputElement.PointerReleasedEvent.AddClassHandler<TopLevel>(OnReleased, RoutingStrategies.Tunnel);
    }

    private static void OnPressed(TopLevel top, PointerPressedEventArgs e)
    {
        if (e.Pointer.Type != PointerType.Mouse || !e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            return;
        }
        // Only a left-button press with Ctrl starts the gesture; Ctrl with other buttons passes
        // through.
        if (!e.GetCurrentPoint(top).Properties.IsLeftButtonPressed)
        {
            return;
        }
        _pending = true;
        e.Handled = true;
    }

    private static void OnReleased(TopLevel top, PointerReleasedEventArgs e)
    {
        if (!_pending)
        {
            return;
        }
        // The release is swallowed too, so the control under the pointer never sees half a click.
        _pending = false;
        e.Handled = true;
        if (e.Source is not Interactive source)
        {
            return;
        }
        // Raised from the released-on element so it bubbles up to the nearest control with a
        // context menu.
        source.RaiseEvent(new ContextRequestedEventArgs(e) { RoutedEvent = InputElement.ContextRequestedEvent });
    }
}
