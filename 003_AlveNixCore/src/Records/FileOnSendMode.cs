namespace AlveNix.Core.Records;

/// <summary>
/// Filing after a message actually leaves. Numbering kept across the split — servers and
/// devices have stored these values since the feature existed, and a silent reorder would
/// change what one means for them.
/// </summary>
public enum FileOnSendMode
{
    /// <summary>No filing on send.</summary>
    Off = 0,

    /// <summary>The Send ribbon offers a File control; the sender decides per message.</summary>
    Optional = 1,

    /// <summary>Every send is filed; nothing can leave unfiled and no escape exists.</summary>
    Mandatory = 2,
}
