namespace AlveNix.Core.Records;

/// <summary>
/// What a recorded filing group exists to record.
/// </summary>
public enum RecordsGroupKind
{
    /// <summary>Filed mail.</summary>
    Filing = 0,
    /// <summary>An archive run.</summary>
    Archive = 1,
    /// <summary>"Sync the Folders" in management settings.</summary>
    FolderSync = 2,
    /// <summary>A finished retry of deferred folder deletions.</summary>
    Retry = 3,
    /// <summary>A finished folder delete the user carried out.</summary>
    Delete = 4,
    /// <summary>A finished folder clean.</summary>
    Clean = 5,
    /// <summary>A records-administration report.</summary>
    RecordsAdmin = 6
}
