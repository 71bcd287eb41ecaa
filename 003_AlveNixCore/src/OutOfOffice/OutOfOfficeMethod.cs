namespace AlveNix.Core.OutOfOffice;

/// <summary>
/// Who sends the reply.
/// </summary>
public enum OutOfOfficeMethod
{
    /// <summary>TelnoTor's own server sends the reply.</summary>
    Responder = 0,

    /// <summary>Google's own built-in vacation responder.</summary>
    Gmail,
}
