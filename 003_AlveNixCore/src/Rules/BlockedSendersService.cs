using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AlveNix.Core.Auth;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Services;

namespace AlveNix.Core.Rules;

/// <summary>
/// The block lists: the company's (set by an admin, read-only here) and the user's own, one list
/// per mailbox. TelnoTor keeps both, so the user's blocks follow them to every device and can run
/// on the server; this device keeps a copy in <see cref="MailRuleStore"/>, which the local rule
/// runner reads, so blocking works at once and offline.
///
/// A portal without the feature answers 404: the own lists then stay on this device only. An edit
/// made while TelnoTor can't be reached is kept as pending and sent on the next refresh.
///
/// Portal routes, under <c>/portal/api/v1/me/blocked-senders</c>:
/// <c>GET</c> → <c>{ company: [{ value, reason }], personal: [{ mailboxAddress, value, addedAt }] }</c>;
/// <c>POST /{mailbox}</c> with <c>{ value }</c> adds; <c>DELETE /{mailbox}?value=</c> removes.
/// A refusal is a 4xx answer with <c>{ error }</c>.
/// </summary>
public class BlockedSendersService
{
    /// <summary>How often the lists are fetched again.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(15);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly MailRuleStore _store;
    private readonly HttpClient _http;
    private readonly ILoggerService _logger;
    private readonly Func<string?> _baseUrl;

    // Refreshes and edits take turns, so a list fetched before an edit landed can't undo it.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Timer? _timer;

    // Null until TelnoTor has answered; false once it said it has no block lists.
    private bool? _shared;

    public BlockedSendersService(MailRuleStore store, ILoggerService logger, IAccessTokenProvider? tokenProvider = null)
        : this(store, logger,
               tokenProvider is null ? new HttpClient() : new HttpClient(new BearerTokenHandler(tokenProvider)),
               () => AppData.ApiEndpoints.PortalApiUrl)
    {
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    private BlockedSendersService(MailRuleStore store, ILoggerService logger, HttpClient http, Func<string?> baseUrl)
    {
        _store = store;
        _logger = logger;
        _http = http;
        _baseUrl = baseUrl;
        _store.Changed += () => Changed?.Invoke();
    }

    /// <summary>Standalone for tests.</summary>
    public static BlockedSendersService ForTests(MailRuleStore store, ILoggerService logger,
        HttpMessageHandler handler, string baseUrl)
        => new(store, logger, new HttpClient(handler), () => baseUrl);

    /// <summary>Raised when a list changed, or where the lists live, on the thread that changed it.</summary>
    public event Action? Changed;

    /// <summary>True once TelnoTor has answered that it keeps the block lists, so an own block
    /// reaches the user's other devices (and the server, where rules run there).</summary>
    public bool IsSharedAcrossDevices => _shared == true;

    /// <summary>
    /// The base address is read on every call; an empty one means no request at all, and the own
    /// lists are then kept on this device only.
    /// </summary>
    private string? Route
    {
        get
        {
            var b = _baseUrl();
            return string.IsNullOrEmpty(b) ? null : b.TrimEnd('/') + "/portal/api/v1/me/blocked-senders";
        }
    }

    private string? RouteFor(string mailbox)
        => Route is { } r ? r + "/" + Uri.EscapeDataString(mailbox.Trim().ToLowerInvariant()) : null;

    /// <summary>Starts the periodic refresh; calling it again does nothing.</summary>
    public void Start()
    {
        // Ticks while the app is in the background are skipped, not queued.
        _timer ??= new Timer(
            _ => { if (!AppActivity.IsInBackground) { _ = RefreshAsync(); } },
            null, TimeSpan.FromSeconds(6), RefreshInterval);
    }

    // --- reading ---------------------------------------------------------------------------

    public IReadOnlyList<CompanyBlockEntry> CompanyEntries => _store.CompanyBlocked();

    /// <summary>The user's own blocks for one mailbox.</summary>
    public IReadOnlyList<BlockedSenderEntry> PersonalFor(string mailbox) => _store.BlockedFor(mailbox);

    /// <summary>Whether this mailbox has edits that have not reached TelnoTor yet.</summary>
    public bool IsPending(string mailbox) => _store.IsBlockedPending(mailbox);

    /// <summary>The entry (company first) that blocks mail from <paramref name="from"/> in this
    /// mailbox, or null.</summary>
    public BlockMatch? Match(string mailbox, string from)
        => BlockList.Find(_store.CompanyBlocked(), _store.BlockedFor(mailbox), from);

    /// <summary>The user's own entry covering <paramref name="from"/> in this mailbox, or null —
    /// what an unblock would remove.</summary>
    public BlockedSenderEntry? PersonalEntryFor(string mailbox, string from)
        => _store.BlockedFor(mailbox).FirstOrDefault(e => BlockList.Matches(e.Value, from));

    // --- editing ---------------------------------------------------------------------------

    /// <summary>
    /// Adds an address or "@domain" to the account's own list. It applies on this device at once;
    /// TelnoTor is told straight after. Returns null when the block stands (also when TelnoTor
    /// could not be reached — it is sent later), or the message to show when it was refused.
    /// Who may be blocked at all is <see cref="BlockGuard"/>'s call, made by the caller.
    /// </summary>
    public async Task<string?> AddAsync(EmailAccount account, string entry, CancellationToken ct = default)
    {
        var value = BlockList.Normalize(entry);
        if (value is null)
            return "Type a full email address, or a domain such as @example.com.";

        var mailbox = account.EmailAddress;
        await _gate.WaitAsync(ct);
        try
        {
            var own = _store.BlockedFor(mailbox);
            if (own.Any(e => e.Value == value))
                return null;
            if (own.Count >= BlockList.MaxEntries)
                return $"Your block list is full ({BlockList.MaxEntries} entries). Unblock someone first.";

            _store.AddBlocked(mailbox, value);
            if (_shared == false || RouteFor(mailbox) is null)
                return null;

            _store.AddPendingBlock(mailbox, value, add: true);
            var (result, error) = await SendAsync(mailbox, value, add: true, ct);
            switch (result)
            {
                case SendResult.Refused:
                    _store.ClearPendingBlock(mailbox, value);
                    _store.RemoveBlocked(mailbox, value);
                    return error;
                case SendResult.Unreachable:
                    _logger.LogWarning("[Blocked] block kept on this device until TelnoTor can be reached");
                    return null;
                default:
                    return null;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removes an entry from the account's own list; company entries can't be removed here.
    /// Returns null when it is gone (TelnoTor is told later if it can't be reached now), or the
    /// message to show.
    /// </summary>
    public async Task<string?> RemoveAsync(EmailAccount account, string value, CancellationToken ct = default)
    {
        var stored = BlockList.Normalize(value) ?? value?.Trim().ToLowerInvariant() ?? string.Empty;
        var mailbox = account.EmailAddress;
        await _gate.WaitAsync(ct);
        try
        {
            if (!_store.RemoveBlocked(mailbox, stored))
            {
                return _store.CompanyBlocked().Any(c => c.Value == stored)
                    ? "Your company blocked this sender — ask your admin."
                    : null;
            }
            if (_shared == false || RouteFor(mailbox) is null)
                return null;

            _store.AddPendingBlock(mailbox, stored, add: false);
            var (result, error) = await SendAsync(mailbox, stored, add: false, ct);
            if (result == SendResult.Refused)
            {
                _store.ClearPendingBlock(mailbox, stored);
                _store.AddBlocked(mailbox, stored);
                return error;
            }
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    // --- syncing ---------------------------------------------------------------------------

    /// <summary>
    /// Sends the edits still pending, then fetches both lists. A failure keeps what this device
    /// has; a 404 means TelnoTor keeps no block lists, and the own lists stay local. Returns at
    /// once when a refresh or an edit is already running.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var route = Route;
        if (route is null)
            return;
        if (!await _gate.WaitAsync(0, ct))
            return;

        try
        {
            if (!await FlushPendingAsync(ct))
                return;

            using var resp = await _http.GetAsync(route, ct);
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                SetShared(false);
                _store.SetCompanyBlocked(Array.Empty<CompanyBlockEntry>());
                foreach (var p in _store.PendingBlocks())
                    _store.ClearPendingBlock(p.MailboxAddress, p.Value);
                return;
            }
            if (!resp.IsSuccessStatusCode)
                return;

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;

            var company = root.TryGetProperty("company", out var c) && c.ValueKind == JsonValueKind.Array
                ? JsonSerializer.Deserialize<List<CompanyBlockEntry>>(c.GetRawText(), Json) ?? new()
                : new List<CompanyBlockEntry>();
            var personal = root.TryGetProperty("personal", out var p2) && p2.ValueKind == JsonValueKind.Array
                ? JsonSerializer.Deserialize<List<BlockedSenderEntry>>(p2.GetRawText(), Json) ?? new()
                : new List<BlockedSenderEntry>();

            _store.SetCompanyBlocked(company);

            // TelnoTor's lists replace this device's, except for edits it hasn't confirmed yet:
            // an unconfirmed add is kept and an unconfirmed removal stays removed.
            var pending = _store.PendingBlocks();
            var byMailbox = personal
                .Where(e => !string.IsNullOrWhiteSpace(e.MailboxAddress))
                .GroupBy(e => e.MailboxAddress.Trim().ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.ToList());
            var mailboxes = byMailbox.Keys
                .Concat(_store.BlockedMailboxes())
                .Concat(pending.Select(x => x.MailboxAddress))
                .Distinct();

            foreach (var mailbox in mailboxes)
            {
                var list = byMailbox.TryGetValue(mailbox, out var l) ? l : new List<BlockedSenderEntry>();
                var mine = pending.Where(x => x.MailboxAddress == mailbox).ToList();
                var merged = list
                    .Where(e => !mine.Any(x => !x.Add && x.Value == BlockList.Normalize(e.Value)))
                    .ToList();
                foreach (var add in mine.Where(x => x.Add && !merged.Any(e => BlockList.Normalize(e.Value) == x.Value)))
                    merged.Add(new BlockedSenderEntry { Value = add.Value, MailboxAddress = mailbox });
                _store.SetBlockedFor(mailbox, merged);
            }

            SetShared(true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[Blocked] refresh failed (" + ex.GetType().Name + ")");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Sends the pending edits, oldest first. False when TelnoTor can't be reached, so
    /// the lists are not fetched over edits it hasn't seen.</summary>
    private async Task<bool> FlushPendingAsync(CancellationToken ct)
    {
        foreach (var p in _store.PendingBlocks())
        {
            var (result, error) = await SendAsync(p.MailboxAddress, p.Value, p.Add, ct);
            switch (result)
            {
                case SendResult.Unreachable:
                    return false;
                case SendResult.Unsupported:
                    // Handled by the fetch that follows, which answers 404 too.
                    return true;
                case SendResult.Refused:
                    _logger.LogWarning("[Blocked] TelnoTor refused a block list edit made offline: " + error);
                    // A refused add is undone here; a refused removal comes back with the fetch.
                    if (p.Add)
                        _store.RemoveBlocked(p.MailboxAddress, p.Value);
                    break;
            }
            _store.ClearPendingBlock(p.MailboxAddress, p.Value);
        }
        return true;
    }

    private enum SendResult { Done, Unsupported, Refused, Unreachable }

    /// <summary>One add (POST) or removal (DELETE). A removal of an entry TelnoTor doesn't have
    /// counts as done.</summary>
    private async Task<(SendResult Result, string? Error)> SendAsync(string mailbox, string value, bool add, CancellationToken ct)
    {
        var url = RouteFor(mailbox);
        if (url is null)
            return (SendResult.Unreachable, null);

        try
        {
            using var resp = add
                ? await _http.PostAsJsonAsync(url, new { value }, Json, ct)
                : await _http.DeleteAsync(url + "?value=" + Uri.EscapeDataString(value), ct);

            if (resp.IsSuccessStatusCode)
            {
                _store.ClearPendingBlock(mailbox, value);
                SetShared(true);
                return (SendResult.Done, null);
            }

            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                if (!add)
                {
                    _store.ClearPendingBlock(mailbox, value);
                    return (SendResult.Done, null);
                }
                // No block lists on this portal: the own lists live on this device only.
                SetShared(false);
                foreach (var p in _store.PendingBlocks())
                    _store.ClearPendingBlock(p.MailboxAddress, p.Value);
                return (SendResult.Unsupported, null);
            }

            var code = (int)resp.StatusCode;
            if (code is >= 400 and < 500 && code is not (401 or 408 or 429))
                return (SendResult.Refused, await ErrorOf(resp, ct));

            return (SendResult.Unreachable, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[Blocked] " + (add ? "add" : "remove") + " failed (" + ex.GetType().Name + ")");
            return (SendResult.Unreachable, null);
        }
    }

    private void SetShared(bool shared)
    {
        if (_shared == shared)
            return;
        _shared = shared;
        Changed?.Invoke();
    }

    private static async Task<string> ErrorOf(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (doc.RootElement.TryGetProperty("error", out var e) && e.GetString() is { Length: > 0 } msg)
                return msg;
        }
        catch (JsonException)
        {
            // not JSON — the generic message below
        }
        return "TelnoTor didn't accept this block.";
    }
}
