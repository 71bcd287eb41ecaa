namespace AlveNix.Core.Records;

/// <summary>
/// Who may see a workspace. Organisation-wide, a department's, or just the colleagues it is shared with.
/// Numbering is the server's; unchanged in this move.
/// </summary>
public enum WorkspaceAccessType { Public = 0, Department = 1, Private = 2 }
