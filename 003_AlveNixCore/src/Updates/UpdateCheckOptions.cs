using AlveNix.Core.AppData;
using Microsoft.Extensions.Configuration;

namespace AlveNix.Core.Updates;

/// <summary>
/// Where the update feed is, which keys may sign it, and how often it is looked at.
/// </summary>
/// <remarks>
/// Settings (appsettings.json), read by <see cref="Configure"/>, which
/// <see cref="ApiEndpoints.Configure"/> calls at start:
/// <list type="bullet">
/// <item>"Updates:ManifestUrl" — the feed's absolute URL. Absent: "{ApiEndpoints:PortalApiUrl}/updates/manifest.json".</item>
/// <item>"Updates:TrustedKeys" — an array (or one string) of public keys, each a base64
/// SubjectPublicKeyInfo or a PEM "PUBLIC KEY" (ECDSA P-256), trusted next to the built-in ones.</item>
/// </list>
/// </remarks>
public sealed record UpdateCheckOptions
{
    /// <summary>
    /// The release-signing public keys this build trusts by itself. The publisher's keys are
    /// added here (base64 SubjectPublicKeyInfo) when a release key exists; a retired key is
    /// removed, so manifests it signed read as <see cref="ManifestStatus.UnknownKey"/>.
    /// </summary>
    private static readonly string[] BuiltInTrustedKeys = Array.Empty<string>();

    /// <summary>Where the feed sits under the Portal when no URL of its own is set.</summary>
    public const string DefaultManifestPath = "/updates/manifest.json";

    private static string? _configuredManifestUrl;
    private static IReadOnlyList<string> _configuredKeys = Array.Empty<string>();

    /// <summary>Absolute URL of the signed manifest; empty when no feed is configured (no check is made).</summary>
    public string ManifestUrl { get; init; } = "";

    /// <summary>Which product's entries this app reads (<see cref="ThisProduct.Name"/>).</summary>
    public string Product { get; init; } = ThisProduct.Name;

    /// <summary>Keys a manifest may be signed with; empty means nothing verifies.</summary>
    public IReadOnlyList<string> TrustedKeys { get; init; } = Array.Empty<string>();

    /// <summary>The first look after start: soon, but after the window is up.</summary>
    public TimeSpan FirstCheckDelay { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan CheckInterval { get; init; } = TimeSpan.FromHours(6);

    /// <summary>The whole manifest request, connect to last byte.</summary>
    public TimeSpan ManifestTimeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// This app's options: the configured feed (or the Portal's) and the built-in plus configured
    /// keys. <paramref name="manifestUrl"/>, when given, replaces the configured URL.
    /// </summary>
    public static UpdateCheckOptions ForThisApp(string? manifestUrl = null)
    {
        var url = !string.IsNullOrWhiteSpace(manifestUrl) ? manifestUrl.Trim()
            : _configuredManifestUrl
              ?? (string.IsNullOrEmpty(ApiEndpoints.PortalApiUrl)
                    ? ""
                    : ApiEndpoints.PortalApiUrl.TrimEnd('/') + DefaultManifestPath);

        return new UpdateCheckOptions
        {
            ManifestUrl = url,
            Product = ThisProduct.Name,
            TrustedKeys = BuiltInTrustedKeys.Concat(_configuredKeys).Distinct().ToArray(),
        };
    }

    /// <summary>Reads the "Updates" settings (see the remarks). Absent keys keep the defaults.</summary>
    public static void Configure(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var url = configuration["Updates:ManifestUrl"]?.Trim();
        _configuredManifestUrl = string.IsNullOrEmpty(url) ? null : url;

        var section = configuration.GetSection("Updates:TrustedKeys");
        var keys = section.GetChildren().Select(c => c.Value)
            .Append(section.Value)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v!.Trim())
            .ToArray();
        _configuredKeys = keys;
    }
}
