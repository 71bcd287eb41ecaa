namespace AlveNix.Core.Voice;

/// <summary>Why voice is not being offered at all — kept apart so the user-facing wording can be honest.</summary>
public enum VoiceFailureReason
{
    /// <summary>
    /// Voice cannot run on this device or setup.
    /// </summary>
    Unavailable,
    /// <summary>
    /// Voice can run, but this account is not entitled to it.
    /// </summary>
    NotEntitled
}
