namespace Telnotor.Identity.Client;

/// <summary>
/// Configuration for connecting this WPF app to Telnotor.Identity.
/// </summary>
public class RnIdentityOptions
{
    /// <summary>
    /// Device name for this installation.
    /// </summary>
    public string? DeviceName { get; set; }

    /// <summary>Base URL of Telnotor.Identity.</summary>
    public string Authority { get; set; } = string.Empty;

    /// <summary>OAuth client id registered in the identity provider's client registry.</summary>
    public string ClientId { get; set; } = "telnotor-email-wpf";

    /// <summary>Space-delimited scopes requested by this app.</summary>
    public string Scopes { get; set; } =
        "openid profile email roles offline_access telnotor.api";
}
