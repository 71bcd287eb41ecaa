namespace AlveNix.Core.Models;

/// <summary>
/// Синтетическая папка «All inboxes»: объединённый INBOX всех аккаунтов.
/// </summary>
public static class UnifiedInbox
{
    /// <summary>
    /// Sentinel account id for the combined view; Is compares it ordinally, so casing must match
    /// exactly.
    /// </summary>
    public const string AccountId = "__all-inboxes__";
    public const string FolderPath = "INBOX";
    public const string Title = "All inboxes";

    /// <summary>
    /// Page numbers below 1 are treated as page 1, so page 0 and page 1 return the same slice; page
    /// 3 with size 50 skips 100 items.
    /// </summary>
    public static bool Is(string accountId) => string.Equals(accountId, AccountId, StringComparison.Ordinal);

    /// <summary>
    /// Сортирует объединённый список (из всех аккаунтов) по дате получения вниз и
    /// режет страницу.
    /// </summary>
    public static List<EmailSummary> MergePage(IEnumerable<EmailSummary> fromAllAccounts, int page, int pageSize) =>
        fromAllAccounts
            .OrderByDescending(e => e.ReceivedDate)
            .Skip((Math.Max(page, 1) - 1) * pageSize)
            .Take(pageSize)
            .ToList();
}
