using System;

namespace AlveNix.Core.Models;

/// <summary>
/// One row on the Directory screen, already reduced to what a person reads: a
/// two-letter badge in place of a face, a single subtitle line, and which list it
/// belongs to. Kept free of any UI type so it lives beside the rest of the models
/// and can be exercised without a handler running.
/// </summary>
public sealed class ContactListItem
{
    public ContactListItem(Contact contact, ContactSource source, DateTime? nowUtc = null)
    {
        Contact = contact ?? throw new ArgumentNullException(nameof(contact));
        Source  = source;

        // With no name, the address becomes the displayed name, and initials are then taken from
        // the address.
        Name         = string.IsNullOrWhiteSpace(contact.Name) ? contact.EmailAddress : contact.Name.Trim();
        EmailAddress = contact.EmailAddress;
        Initials     = ComputeInitials(Name);
        Subtitle     = source == ContactSource.Directory
            ? "Company directory"
            : DescribeUsage(contact, nowUtc ?? DateTime.UtcNow);
    }

    /// <summary>The contact this row was built from, for the details panel.</summary>
    public Contact Contact { get; }

    /// <summary>Which list this row belongs to.</summary>
    public ContactSource Source { get; }

    public string Name { get;}

    public string EmailAddress { get; }

    /// <summary>
    /// One or two letters for the badge — initial of the first word and of the
    /// last, so a three-word name reads as two letters and a one-word name as one.
    /// </summary>
    public string Initials { get; }

    /// <summary>
    /// The line under the name — "Company directory", or how often and how recently
    /// you have written to them.
    /// </summary>
    public string Subtitle { get; }

    /// <summary>False when the name and the address say the same thing, so the
    /// second line would only repeat the first.</summary>
    public bool ShowEmailLine =>
        !string.Equals(Name?.Trim(), EmailAddress?.Trim(), StringComparison.OrdinalIgnoreCase);

    public bool IsFromDirectory => Source == ContactSource.Directory;

    public string SourceLabel => IsFromDirectory ? "Directory" : "From your mail";

    private static string ComputeInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";

        // A dotted name or address has no space either — its natural word
        // breaks are the dot, the underscore and the hyphen, as with local parts.
        var local = name.IndexOf('@');
        if (local > 0) name = name.Substring(0, local);

        // Words not starting with a letter or digit are dropped, so a name in brackets or quotes
        // adds no initial.
        var words = name.Split(new[] { ' ', '.', '_', '-' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetterOrDigit(w[0]))
            .ToList();

        // If every word was dropped, the first character of the name is used as it is, even when
        // it is punctuation.
        if (words.Count == 0) return char.ToUpperInvariant(name[0]).ToString();
        if (words.Count == 1) return char.ToUpperInvariant(words[0][0]).ToString();
        return $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[^1][0])}";
    }

    private static string DescribeUsage(Contact c, DateTime nowUtc)
    {
        // A zero count is left out of the line, so it shows only when the contact was seen.
        var count = c.UseCount switch { 0 => null, 1 => "1 sent", _ => $"{c.UseCount} sent" };

        var age = nowUtc - c.LastSeenUtc;
        // Days count down from now; 45 days gives "seen 1 mo ago", and a future LastSeenUtc counts
        // as today.
        var seen = age.TotalDays < 1 ? "seen today"
            : age.TotalDays < 2 ? "seen yesterday"
            : age.TotalDays < 30 ? $"seen {(int)age.TotalDays} days ago"
            : age.TotalDays < 365 ? $"seen {(int)(age.TotalDays / 30)} mo ago"
            : "seen over a year ago";

        return count is null ? seen : $"{count} · {seen}";
    }
}
