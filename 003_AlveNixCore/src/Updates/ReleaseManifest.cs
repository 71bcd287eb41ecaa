namespace AlveNix.Core.Updates;

/// <summary>
/// The update feed's document, once its signature has been verified (<see cref="ReleaseManifestVerifier"/>).
/// One feed serves every TelnoTor program; each keeps only the entries for its own product.
/// </summary>
public sealed class ReleaseManifest
{
    /// <summary>When the feed was signed; informational.</summary>
    public DateTimeOffset? PublishedAt { get; set; }
    public List<ReleaseEntry> Releases { get; set; } = new();
}
