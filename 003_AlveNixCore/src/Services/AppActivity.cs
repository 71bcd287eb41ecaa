using System;

namespace AlveNix.Core.Services;

/// <summary>
/// Tracks whether the app is in the background and raises
/// <see cref="Activated"/> when it returns to the foreground.
/// </summary>
public static class AppActivity
{
    public static bool IsInBackground { get; private set; }

    public static void SetInBackground(bool value)
    {
        // Only a change from background to foreground raises Activated; setting the same value
        // twice, or going into the background, raises nothing.
        var was = IsInBackground;
        IsInBackground = value;
        if (was && !value) NotifyActivated();
    }

    public static event Action? Activated;

    public static void NotifyActivated()
    {
        // A throwing handler is swallowed, so a listener can never break the caller, though later
        // handlers in the list are skipped.
        try { Activated?.Invoke(); } catch { }
    }
}
