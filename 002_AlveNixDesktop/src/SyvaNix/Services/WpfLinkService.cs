using System.Diagnostics;
using AlveNix.Core.Interfaces;

namespace SyvaNix.Services;

/// <summary>
/// Opens links (the Portal, records, meeting links) in the system's default browser through the
/// platform's opener: the shell on Windows, open(1) on macOS, xdg-open elsewhere.
/// </summary>
public sealed class WpfLinkService : ILinkService
{
    public Task OpenAsync(string url)
    {
        Open(url);
        return Task.CompletedTask;
    }

    /// <summary>Hands <paramref name="target"/> (a URL or a file) to the platform's opener.</summary>
    internal static void Open(string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(target) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { UseShellExecute = false, ArgumentList = { target } };
        // The opener hands the target over and exits; nothing waits for the browser.
        using var _ = Process.Start(start);
    }
}
