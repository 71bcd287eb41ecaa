namespace AlveNix.Core.Updates;

/// <summary>
/// One build in the signed manifest: which product and platform it is for, its version, the
/// oldest version still supported next to it, and where its installer is with the installer's
/// SHA-256 and exact size. Everything here is covered by the manifest's signature.
/// </summary>
public sealed class ReleaseEntry
{
    /// <summary>The product key, e.g. "email" (<see cref="ThisProduct.Name"/>).</summary>
    public string Product { get; set; } = "";
    /// <summary>"macos", "windows", "linux" or "android" (<see cref="Interfaces.IUpdatePlatform.Platform"/>).</summary>
    public string Platform { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>A running build below this must update (the banner says so); null when none is set.</summary>
    public string? MinimumSupportedVersion { get; set; }
    /// <summary>Absolute http(s) URL of the installer.</summary>
    public string Url { get; set; } = "";
    /// <summary>SHA-256 of the installer, 64 hex digits.</summary>
    public string Sha256 { get; set; } = "";
    /// <summary>Exact size of the installer in bytes.</summary>
    public long Size { get; set; }
    /// <summary>Withdrawn: never offered, whatever its version.</summary>
    public bool Superseded { get; set; }
}
