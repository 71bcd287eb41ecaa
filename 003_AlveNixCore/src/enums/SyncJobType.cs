/*
 * Four sync job kinds; values follow declaration order, so reordering renumbers them.
 */
namespace AlveNix.Core.enums;

public enum SyncJobType
{
    FolderSync,
    RetryDeletes,
    SendEmail,
    BulkCategorize
}
