namespace AlveNix.Core.Helper;

/// <summary>
/// Picking one MIME part out of a message by the name the UI was asked for.
/// </summary>
/// <remarks>
/// Kept apart from the IMAP download because "which part" is the one part of that path
/// with no reason to need a mail server — and it is the part that must stay right: the
/// list index the UI remembered refers to the body tree, and a rendering hiccup upstream
/// shifts it. Taking the index alone handed back whatever happened to sit at that slot;
/// trusting the name alone broke attachments the body renderer does not surface as
/// attachments at all.
/// </remarks>
public static class AttachmentPick
{
    /// <summary>
    /// The index wins when it still points at the file being asked for. Otherwise the
    /// name decides; and only when the name is absent from the message — tree/UI
    /// divergence — is a lone part trusted. Several parts and no match is a refusal,
    /// never a guess between them.
    /// </summary>
    public static T? Choose<T>(IReadOnlyList<T> parts, Func<T, string?> nameOf, string fileName, int index)
        where T : class
    {
        // The index is bounds-checked first, so a stale index past the end simply falls through to
        // the name match.
        if (index >= 0 && index < parts.Count && SameName(nameOf(parts[index]), fileName))
            return parts[index];

        // With duplicate names, the first matching part wins.
        var byName = parts.FirstOrDefault(p => SameName(nameOf(p), fileName));
        if (byName is not null)
            return byName;

        // An empty list gives null, and so do several parts with no name match.
        return parts.Count == 1 ? parts[0] : null;
    }

    // "Unknown" is what a part with no usable filename is displayed AS
    // (BodyTreeHelper.FileName), so that string must match an unnamed part — otherwise a
    // request for it can never resolve and the file is unreachable from the UI.
    static bool SameName(string? partName, string fileName)
        => string.Equals(partName ?? "Unknown", fileName, StringComparison.OrdinalIgnoreCase);
}
