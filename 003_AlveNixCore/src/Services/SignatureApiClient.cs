using AlveNix.Core.Auth;

namespace AlveNix.Core.Services;

/// <summary>
/// The HTTP client behind <see cref="CompanySignatureService"/>: the company signature is the
/// signed-in user's, so its request carries their access token.
/// </summary>
public static class SignatureApiClient
{
    /// <summary>
    /// A client for <c>/portal/api/v1/me/email-signature</c>, with the bearer token when a provider
    /// is given. Bounded, because a refresh runs on a timer and must not pile up.
    /// </summary>
    public static HttpClient CreateHttpClient(IAccessTokenProvider? tokenProvider = null)
        => new(tokenProvider is null ? new HttpClientHandler() : new BearerTokenHandler(tokenProvider))
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
}
