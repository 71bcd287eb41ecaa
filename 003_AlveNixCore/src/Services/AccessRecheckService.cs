using AlveNix.Core.AppData;
using AlveNix.Core.Interfaces;

namespace AlveNix.Core.Services;

/// <summary>
/// Keeps the signed-in user's access level fresh from the portal on a timer. It does not wait for the
/// user to act, so a suspension or a membership removal is enforced within the interval. Each confirmed
/// level is also written to the AccessStateStore.
/// </summary>
public sealed class AccessRecheckService : IDisposable
{
    /// <summary>How often access is re-checked.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    private readonly PortalApiService _portal;
    private readonly IdentitySession _session;
    private readonly AccessStateStore? _store;
    private readonly ILoggerService _logger;
    private readonly IDispatcherService? _dispatcher;
    private Timer? _timer;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AccessRecheckService(PortalApiService portal, IdentitySession session, ILoggerService logger,
        AccessStateStore? store = null, IDispatcherService? dispatcher = null)
    {
        _portal = portal;
        _session = session;
        _logger = logger;
        _store = store;
        _dispatcher = dispatcher;
    }

    /// <summary>Session changes run on the UI thread; the timer calls from elsewhere.</summary>
    private void OnUi(Action action)
    {
        if (_dispatcher == null) action();
        else _dispatcher.Invoke(action);
    }

    /// <summary>Starts the recurring re-check. Safe to call once after the caller is signed in.</summary>
    public void Start()
    {
        // ??= makes a second Start a no-op, so two timers never run at once.
        _timer ??= new Timer(_ => _ = RecheckAsync(), null, Interval, Interval);
    }

    /// <summary>One re-check now, independent of the timer.</summary>
    public Task RecheckNowAsync() => RecheckAsync();

    /// <summary>
    /// The local answer to one refused call. A 401 marks the sign-in as lost. Every other refusal
    /// persists read-only access.
    /// </summary>
    public static void ApplyRefusal(IdentitySession session, int? httpStatus)
    {
        if (httpStatus == 401)
            session.SetSignInLost();
        else
            session.SetPersistedAccess(PortalAccessLevel.ReadOnly, null);
    }

    private async Task RecheckAsync()
    {
        // Signed-out users are skipped before the gate, so no portal call is made for them.
        if (!_session.IsSignedIn)
            return;
        // A zero timeout skips this run when another re-check is in progress, rather than queuing
        // behind it.
        if (!await _gate.WaitAsync(0)) return; // a manual re-check is already running
        try
        {
            var status = await _portal.GetRegistrationStatusAsync();
            if (status is not null)
            {
                // The level is read before the update so that a change can be logged.
                var previous = _session.AccessLevel;
                OnUi(() => _session.SetRegistrationStatus(status));
                // The store is written outside OnUi, so it reflects the level the portal returned
                // whether or not the session update has run yet.
                if (_session.UserId is { } userId)
                    _store?.Save(userId, status.EffectiveAccessLevel, status.ReadOnlyUntil);
                if (previous != _session.AccessLevel)
                    _logger.LogInformation($"[Access] re-check: {previous} -> {_session.AccessLevel}");
            }
            else if (_portal.LastRegistrationWasRefused)
            {
                _logger.LogWarning($"[Access] re-check refused (HTTP {_portal.LastRegistrationHttpStatus}) — read-only until it succeeds");
                var httpStatus = _portal.LastRegistrationHttpStatus;
                // Apply the refusal only when it changes something.
                if (_session.AccessLevel != PortalAccessLevel.ReadOnly || _session.SignInLost != (httpStatus == 401))
                    OnUi(() => ApplyRefusal(_session, httpStatus));
            }
            // transport failure or 5xx: keep the current level
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[Access] re-check failed: " + ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        // Nulling the timer means a later Start creates a fresh one.
        _timer = null;
    }
}
