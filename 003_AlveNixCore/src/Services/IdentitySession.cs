using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace AlveNix.Core.Services;

/// <summary>
/// Holds identity from sign-in claims and the portal access state. Every access setter overwrites
/// all of the access fields together and raises AccessChanged, so listeners never see a mix of old
/// and new state.
/// </summary>
public class IdentitySession
{
    public Guid? TenantId { get; private set; }
    public string? Email { get; private set; }
    public Guid? UserId { get; private set; }

    /// <summary>True once sign-in claims with a user id (sub) are set; false again after <see cref="Clear"/>.</summary>
    public bool IsSignedIn => UserId != null;

    /// <summary>
    /// True only if the OIDC sign-in happened in the current process launch. False for sessions
    /// restored from secure storage.
    /// </summary>
    public bool SignedInThisLaunch { get; set; }

    public bool IsRegistered { get; private set; }

    /// <summary>True if this tenant is allowed to use more than just account-level features (i.e. a paid plan).</summary>
    public bool IsPortalSeatActive { get; private set; }

    // ReadOnly users can sync mail, but cannot send mail or create calendar events.
    public bool IsReadOnly => AccessLevel == PortalAccessLevel.ReadOnly;

    /// <summary>
    /// The tenant's effective access level, either confirmed by the API or restored through
    /// <see cref="SetPersistedAccess"/>.
    /// </summary>
    public PortalAccessLevel AccessLevel { get; private set; }

    public DateTimeOffset? ReadOnlyUntil { get; private set; }

    /// <summary>
    /// True when <see cref="AccessLevel"/> was restored from the local cache rather than freshly
    /// confirmed.
    /// </summary>
    public bool AccessLevelIsStale { get; private set; }

    /// <summary>
    /// True when there is no active SSO session for this device but a refresh session is still
    /// held. Access is read-only while this is set.
    /// </summary>
    public bool SignInLost { get; private set; }

    /// <summary>
    /// Raised whenever the portal access state is set or cleared.
    /// </summary>
    public event Action? AccessChanged;

    /// <summary>Mail sync is allowed unless access is blocked.</summary>
    public bool CanSyncMail => AccessLevel != PortalAccessLevel.Blocked;

    /// <summary>Mail sending — full access only.</summary>
    public bool CanSendMail => AccessLevel == PortalAccessLevel.Full;

    /// <summary>Calendar event creation — same entitlement class as mail sending (full access only).</summary>
    public bool CanCreateCalendarEvent => AccessLevel == PortalAccessLevel.Full;

    /// <summary>
    /// Whether user is registered and can use AI-based features like grammar, suggestions, compose, etc.
    /// This is different from IsPortalSeatActive which checks if tenant is allowed to use any portal feature at all.
    /// </summary>
    public bool IsAiEnabled => IsRegistered && IsPortalSeatActive && AccessLevel == PortalAccessLevel.Full;

    /// <summary>
    /// A null status counts as no registration and Blocked access. This is the only path that marks
    /// the state fresh and clears SignInLost.
    /// </summary>
    public void SetRegistrationStatus(PortalRegistrationStatus? status)
    {
        IsRegistered = status?.IsRegistered == true;
        IsPortalSeatActive = status?.IsActive == true;
        AccessLevel = status?.EffectiveAccessLevel ?? PortalAccessLevel.Blocked;
        ReadOnlyUntil = status?.ReadOnlyUntil;
        AccessLevelIsStale = false;
        SignInLost = false;
        AccessChanged?.Invoke();
    }

    /// <summary>
    /// SSO membership is gone while a valid refresh session is still held. Forces read-only
    /// until the user signs in again.
    /// </summary>
    public void SetSignInLost()
    {
        // These are forced true so that features gated on registration and seat stay off only
        // because of ReadOnly, not because of missing registration.
        IsRegistered = true;
        IsPortalSeatActive = true;
        AccessLevel = PortalAccessLevel.ReadOnly;
        ReadOnlyUntil = null;
        AccessLevelIsStale = false;
        SignInLost = true;
        AccessChanged?.Invoke();
    }

    /// <summary>
    /// Restores a previously-cached access level without waiting for the API.
    /// </summary>
    public void SetPersistedAccess(PortalAccessLevel level, DateTimeOffset? readOnlyUntil)
    {
        // Only a registered user can have a cached level, so this is set true. The seat is treated
        // as active unless the cached level is Blocked.
        IsRegistered = true;
        IsPortalSeatActive = level != PortalAccessLevel.Blocked;
        AccessLevel = level;
        ReadOnlyUntil = readOnlyUntil;
        AccessLevelIsStale = true;
        SignInLost = false;
        AccessChanged?.Invoke();
    }

    /// <summary>
    /// Only identity fields are set here; access state is left as it is and AccessChanged is not
    /// raised. A missing or non-GUID tenant or subject becomes null. If several claims match, the
    /// first one in claim order wins.
    /// </summary>
    public void SetFromClaims(IEnumerable<Claim> claims)
    {
        // Evaluate claims once and cache the result
        IReadOnlyCollection<Claim> claimList = claims as IReadOnlyCollection<Claim> ?? claims.ToList();

        string? tidStr = claimList.FirstOrDefault(c => c.Type == "tenant_id")?.Value;
        TenantId = Guid.TryParse(tidStr, out var parsedTenant) ? parsedTenant : null;

        Email = claimList.FirstOrDefault(c => c.Type == ClaimTypes.Email || c.Type == "email")?.Value;

        string? uidStr = claimList.FirstOrDefault(c => c.Type == "sub" || c.Type == ClaimTypes.NameIdentifier)?.Value;
        UserId = Guid.TryParse(uidStr, out var parsedUser) ? parsedUser : null;
    }

    /// <summary>
    /// Resets to the signed-out state, which has Blocked access, so sync, send and AI all turn off.
    /// </summary>
    public void Clear()
    {
        TenantId = null;
        Email = null;
        UserId = null;
        IsRegistered = false;
        IsPortalSeatActive = false;
        AccessLevel = PortalAccessLevel.Blocked;
        ReadOnlyUntil = null;
        AccessLevelIsStale = false;
        SignInLost = false;
        AccessChanged?.Invoke();
    }
}
