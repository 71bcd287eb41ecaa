using System.Text.RegularExpressions;

namespace AlveNix.Core.Diagnostics;

/// <summary>
/// Masks e-mail addresses in log text: keeps the first character of the local part and the domain.
/// </summary>
public static partial class LogRedaction
{
    /// <summary>
    /// Text without '@' is returned without running the regex; null becomes an empty string.
    /// </summary>
    public static string Mask(string? message) =>
        string.IsNullOrEmpty(message) || !message.Contains('@')
            ? message ?? string.Empty
            : MaskedAddress().Replace(message, m => m.Groups["first"].Value + "***@" + m.Groups["domain"].Value);

    [GeneratedRegex(@"(?<first>[A-Za-z0-9])[A-Za-z0-9._%+\-]*@(?<domain>[A-Za-z0-9\-]+(\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,})")]
    private static partial Regex MaskedAddress();
}
