namespace AlveNix.Core.Rules;

/// <summary>
/// Which block list entry covers a sender, and who put it there. <paramref name="Reason"/> is the
/// company's note for a company entry, and null for one of the user's own.
/// </summary>
public sealed record BlockMatch(BlockSource Source, string Value, string? Reason);
