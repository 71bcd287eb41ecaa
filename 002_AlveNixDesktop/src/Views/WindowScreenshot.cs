/*
 * Renders a visible, non-minimized window into an off-screen bitmap at its device pixel size and
 * returns the encoded PNG bytes, or null when capture is impossible or fails.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace AlveNix.Desktop.Views;

public static class WindowScreenshot
{
    public static byte[]? CapturePng(Window window)
    {
        if (window is null || !window.IsVisible || window.WindowState == WindowState.Minimized)
        {
            return null;
        }

        try
        {
            double renderScaling = window.RenderScaling;
            // Truncates logical size times scaling, e.g. 800 at 1.5 gives 1200 pixels; Math.Max
            // keeps zero-size bounds at one pixel.
            int pixelWidth = Math.Max(1, (int)(window.Bounds.Width * renderScaling));
            int pixelHeight = Math.Max(1, (int)(window.Bounds.Height * renderScaling));
            // A DPI of 96 times scaling (144 at 1.5) maps logical units onto that pixel grid.
            using var bitmap = new RenderTargetBitmap(
                new PixelSize(pixelWidth, pixelHeight),
                new Avalonia.Vector(96 * renderScaling, 96 * renderScaling));

            bitmap.Render(window);

            using var stream = new MemoryStream();
            bitmap.Save(stream);
            return stream.ToArray();
        }
        catch (Exception)
        {
            // Callers see the same null as for a hidden window.
            return null;
        }
    }
}
