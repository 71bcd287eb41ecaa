using AlveNix.Core.enums;
using AlveNix.Core.Models;

namespace AlveNix.Core.Auth;

/// <summary>
/// Supplies a ready-to-use OAuth ACCESS token for a mail account — renewing it first when it is
/// near expiry, because the access tokens hand back live for only about an hour and a mailbox
/// account can sync for days.
///
/// Kept separate from the mail clients so the credential kinds an account can carry fit one
/// seam instead of each becoming a per-protocol special case.
/// </summary>
public interface IMailOAuthTokenSource
{
    /// <summary>Whether this source renews tokens for the given account's sign-in provider.</summary>
    bool Handles(EmailAccount account);

    /// <summary>
    /// The account's current OAuth access token, renewed if needed.
    /// </summary>
    Task<string> GetAccessTokenAsync(EmailAccount account, CancellationToken ct = default);
}
