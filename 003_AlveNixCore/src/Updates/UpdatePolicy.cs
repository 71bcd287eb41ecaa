namespace AlveNix.Core.Updates;

// Decides, PURELY, whether a verified manifest actually offers this machine a
// newer build. No I/O, no clock; the service feeds it the manifest it just
// verified, the platform and the running version.
public static class UpdatePolicy
{
    public static UpdateOffer? Evaluate(
        ReleaseManifest manifest, string product, string? platform, string? currentVersion)
    {
        // An unparseable running version yields no offer, rather than guessing the machine is
        // older than everything.
        if (manifest is null || !ReleaseVersion.TryParse(currentVersion, out var current))
        {
            return null;
        }

        // Among the non-superseded, verifiable entries for this product and
        // platform, the highest version is the candidate. A superseded
        // build is never offered to anyone, newer or not.
        var best = manifest.Releases
            .Where(r => string.Equals(r.Product, product, StringComparison.OrdinalIgnoreCase)
                     && string.Equals(r.Platform, platform, StringComparison.OrdinalIgnoreCase)
                     && ReleaseManifestVerifier.IsUsable(r))
            .OrderByDescending(r => ReleaseVersion.TryParse(r.Version, out var v) ? v : new Version())
            .FirstOrDefault();

        if (best is null || !ReleaseVersion.TryParse(best.Version, out var candidate))
        {
            return null;
        }

        // Strictly newer. Equal or older (a downgrade is the rollback
        // mechanism, not an upgrade) is no offer at all.
        if (candidate <= current)
        {
            return null;
        }

        // Required only when the minimum parses and the running build is strictly below it;
        // example: running 2.1, minimum 2.2, so required.
        var required = ReleaseVersion.TryParse(best.MinimumSupportedVersion, out var minimum)
                       && current < minimum;

        return new UpdateOffer(best, currentVersion!, required);
    }
}

/// <summary>
/// "A newer build exists". Communicated, never installed: the shell decides
/// when to restart. <see cref="IsRequired"/> is true when the running build
/// predates <c>MinimumSupportedVersion</c>; even then nothing here restarts
/// the process — the shell enforces whatever its product chooses to.
/// </summary>
public sealed record UpdateOffer(ReleaseEntry Release, string CurrentVersion, bool IsRequired);
