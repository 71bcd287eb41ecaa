/*
 * Holds optional criteria for a vault search; by default results are sorted by date in descending
 * order.
 */
namespace AlveNix.Core.Records;

public sealed class VaultSearchFilters
{
    public string? Query { get; set; }
    public Guid? WorkspaceId { get; set; }
    public Guid? FolderId { get; set; }
    public string? Channel { get; set; }
    public DateTimeOffset? From { get; set; }
    public DateTimeOffset? To { get; set; }
    public bool IncludeArchived { get; set; }
    public string Sort { get; set; } = "date";
    public bool Descending { get; set; } = true;
}
