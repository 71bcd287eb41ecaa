/*
 * Defines an immutable record of account, folder path and unsigned id; instances with equal fields
 * compare equal.
 */
namespace AlveNix.Desktop;

public sealed record NewMailPayload(string AccountId, string FolderPath, uint Uid);
