using System.Diagnostics.CodeAnalysis;

namespace AlveNix.Core.Updates;

/// <summary>
/// Reads the version strings of the feed and of the running build into comparable
/// <see cref="Version"/>s: "1.2", "1.2.0", "v1.2.0.0" and "1.2.0-beta+abc" all read as 1.2.0.0, so
/// a manifest and a build that write the same version differently still compare equal.
/// </summary>
public static class ReleaseVersion
{
    /// <summary>
    /// False for null, blank or anything that is not one to four dot-separated numbers after an
    /// optional "v" and before an optional "-…" / "+…" suffix. Missing parts read as 0.
    /// </summary>
    public static bool TryParse([NotNullWhen(true)] string? text, [NotNullWhen(true)] out Version? version)
    {
        version = null;
        var s = text?.Trim();
        if (string.IsNullOrEmpty(s)) return false;
        if (s[0] is 'v' or 'V') s = s[1..];

        // Pre-release and build labels are not ordered; the numeric part is what decides.
        var cut = s.IndexOfAny(new[] { '-', '+', ' ' });
        if (cut >= 0) s = s[..cut];

        var parts = s.Split('.');
        if (parts.Length is < 1 or > 4) return false;
        var numbers = new int[4];
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length == 0 || !parts[i].All(char.IsAsciiDigit)
                || !int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
                return false;
        }
        version = new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
        return true;
    }
}
