namespace AlveNix.Core.Records;

/// <summary>The lifecycle stage of a workspace. Numbering is the server's; unchanged in this move.</summary>
public enum WorkspaceStatus { Open = 0, Closed = 1, Archived = 2 }
