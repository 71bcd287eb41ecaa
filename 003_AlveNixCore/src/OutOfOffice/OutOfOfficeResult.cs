using System.Text.Json.Serialization;
using AlveNix.Core.AppData;

namespace AlveNix.Core.OutOfOffice;

public sealed record OutOfOfficeResult<T>(
    T? Value,
    // True when the server answers 404 (the endpoint isn't there) or no
    // server is configured. Distinct from an outage, which is reported
    // as an error rather than pretending out-of-office was turned off.
    bool NotSupported,
    // Null on success.
    string? Error)
{
    /// <summary>
    /// A not-supported answer is neither an error nor a success; callers must check it on its own.
    /// </summary>
    public bool Ok => Error == null && !NotSupported;
}
