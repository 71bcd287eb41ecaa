using System.Net.Http.Headers;
using AlveNix.Core.Security;

namespace AlveNix.Core.Auth;

/// <summary>
/// Puts the signed-in user's access token on every request as a Bearer header, and raises
/// <see cref="AccessRemovedSignal"/> when the server answers that this user's access was removed.
/// Requests also pass through <see cref="CorrelationLoggingHandler"/>, so each call carries and logs
/// a correlation id.
/// </summary>
public sealed class BearerTokenHandler : DelegatingHandler
{
    private readonly IAccessTokenProvider _tokens;

    public BearerTokenHandler(IAccessTokenProvider tokens)
        : base(new CorrelationLoggingHandler(new HttpClientHandler()))
    {
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A header the caller set itself is kept. Without a token the request goes out
        // unauthenticated and the server's 401 reaches the caller as usual.
        if (request.Headers.Authorization is null)
        {
            var token = await _tokens.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (AccessRemovedSignal.IsAccessRemoved(response))
            AccessRemovedSignal.Raise();
        return response;
    }
}
