namespace AlveNix.Core.Records;

/// <summary>
/// A colleague's standing in one workspace. The user's OWN standing — distinct from the global
/// records-administrator flag on the user. Numbering is the server's; unchanged in this move.
/// </summary>
public enum WorkspaceRole { Viewer = 0, Filer = 1, Manager = 2 }
