using AlveNix.Core.Auth;
using Telnotor.Identity.Client;

namespace SyvaNix.Security;

/// <summary>
/// The Telnotor access token for the Core's API clients, taken from the sign-in client, which
/// renews it with the refresh token when it is stale.
/// </summary>
public sealed class TelnotorAuthAccessTokenProvider : IAccessTokenProvider
{
    private readonly TelnotorAuthClient _auth;

    public TelnotorAuthAccessTokenProvider(TelnotorAuthClient auth)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
    }

    public Task<string?> GetAccessTokenAsync(CancellationToken ct = default) => _auth.GetAccessTokenAsync(ct);
}
