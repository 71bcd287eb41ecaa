using Microsoft.Extensions.Configuration;

namespace AlveNix.Core.AppData;

/// <summary>
/// The one source of the server base URLs. Both apps call <see cref="Configure"/> at start with
/// appsettings.json; until then, and for every key that is absent, the URL is empty and the
/// features that need it stay off (callers test for an empty value).
/// </summary>
/// <remarks>
/// Keys read: "ApiEndpoints:PortalApiUrl", "ApiEndpoints:CalendarApiUrl",
/// "ApiEndpoints:IdentityAuthority" (falling back to "Identity:Authority", the OIDC sign-in base).
/// </remarks>
public static class ApiEndpoints
{
    /// <summary>Base URL of the Telnotor Portal (API and browser pages); empty when not configured.</summary>
    public static string PortalApiUrl { get; private set; } = string.Empty;

    /// <summary>Base URL of Telnotor.Identity (access-status checks); null when not configured.</summary>
    public static string? IdentityAuthority { get; private set; }

    /// <summary>Base URL of the calendar API; empty when not configured.</summary>
    public static string CalendarApiUrl { get; private set; } = string.Empty;

    public static void Configure(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        PortalApiUrl = Read(configuration, "ApiEndpoints:PortalApiUrl") ?? string.Empty;
        CalendarApiUrl = Read(configuration, "ApiEndpoints:CalendarApiUrl") ?? string.Empty;
        IdentityAuthority = Read(configuration, "ApiEndpoints:IdentityAuthority")
            ?? Read(configuration, "Identity:Authority");
        Updates.UpdateCheckOptions.Configure(configuration); // "Updates:ManifestUrl", "Updates:TrustedKeys"
    }

    /// <summary>The trimmed value of <paramref name="key"/>, or null when it is absent or blank.</summary>
    private static string? Read(IConfiguration configuration, string key)
    {
        var value = configuration[key]?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
