namespace AlveNix.Core.Updates;

/// <summary>
/// What one fetch of the manifest came to: <see cref="Manifest"/> is set only when
/// <see cref="Outcome"/> is <see cref="FetchOutcome.Verified"/>; <see cref="Detail"/> says why for the log.
/// </summary>
public sealed record ManifestFetch(FetchOutcome Outcome, ReleaseManifest? Manifest, string? Detail);
