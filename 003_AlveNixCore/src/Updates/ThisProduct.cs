namespace AlveNix.Core.Updates;

/// <summary>
/// This product's identity within the shared update feed.
///
/// One feed serves every TelnoTor program, and each reads the server's reply for its own
/// <see cref="Name"/> — there is no separate addressing, so this has to be exact.
/// </summary>
public static class ThisProduct
{
    /// <summary>The key the update manifest is filed under on the server — a public URL contract.</summary>
    public const string Name = "email";

    /// <summary>What a person sees — "AlveNix", not the url-path name.</summary>
    public const string DisplayName = "AlveNix";
}
