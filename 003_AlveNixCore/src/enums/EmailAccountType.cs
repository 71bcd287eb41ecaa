namespace AlveNix.Core.enums;

public enum EmailAccountType
{
    /// <summary>
    /// Explicit values are persisted with each account; keep them stable.
    /// </summary>
    Generic = 0,
    Gmail = 1,
    Office365 = 2,
    /// <summary>
    /// No type stored yet; the account manager detects the type from the address.
    /// </summary>
    Unknown = -1
}
