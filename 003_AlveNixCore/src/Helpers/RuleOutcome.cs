namespace AlveNix.Core.Helpers;

/// <summary>
/// What the rules and block lists decided for one message. <paramref name="ToJunk"/> means a
/// block matched: the runner fills <paramref name="MoveTo"/> with the mailbox's Junk folder.
/// </summary>
public sealed record RuleOutcome(string? MoveTo, bool MarkRead, bool ToJunk = false)
{
    /// <summary>Nothing to do for this message.</summary>
    public static readonly RuleOutcome None = new(null, false);

    public bool HasWork => ToJunk || MarkRead || !string.IsNullOrEmpty(MoveTo);
}
