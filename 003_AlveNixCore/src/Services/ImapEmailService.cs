/*
 * Serves one account's IMAP mailbox through MailKit, under the same mailbox contract as the Gmail
 * service, which shares its attachment and inline-image helpers. Every server operation goes
 * through RunAsync. RunAsync takes the chosen Connection's one-slot gate, connects and
 * authenticates through EnsureConnectedAsync when needed, and reconnects once if the connection
 * turns out dead before a command. Connect failures are recorded under _backoffGate and make later
 * connects throw until the wait runs out; SetCredentials and ResetConnectBackoff clear that
 * record. The IDLE loop in WaitForNewEmailsAsync shares _idleGate, _idleDone and the _resumed
 * signal with StopIdleAsync, ResumeIdleAsync, KeepAliveEnabled and DisposeAsync, which end or wake
 * it.
 */
using System.Net.Sockets;
using AlveNix.Core.Auth;
using AlveNix.Core.Helper;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using AlveNix.Core.Security;
using AlveNix.Core.Security.SMime;
using AlveNix.Core.enums;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Serilog;

namespace AlveNix.Core.Services;

/// <summary>
/// IMAP mailbox access for one account, through MailKit.
///
/// Three connections are kept apart (see <see cref="ClientType"/>): interactive calls from the UI,
/// the background sync, and the IDLE listener. Each connection is used by one caller at a time, so
/// a long sync never holds up opening a message and IDLE never has to be interrupted for either.
///
/// Connect failures back off (<see cref="SyncBackoff"/>) for every connection of the account
/// together, so a wrong password or a dead network cannot turn into a reconnect loop; the back-off
/// is dropped when the credentials change or <see cref="ResetConnectBackoff"/> is called.
/// </summary>
public class ImapEmailService : IImapEmailService, IAsyncDisposable
{
    /// <summary>
    /// Raised with the account and the iCalendar text whenever a fetched message carries a
    /// text/calendar part with METHOD:REPLY — an attendee answering one of the account's invites.
    /// </summary>
    public static event Action<EmailAccount, string>? CalendarPartFetched;

    /// <summary>How long one IDLE lasts before it is renewed (servers drop IDLE after ~30 min).</summary>
    public static readonly TimeSpan IdleRenewal = TimeSpan.FromMinutes(9);

    /// <summary>Polling interval for servers without the IDLE extension.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);

    /// <summary>A server-side throttle is waited out for this long; it does not grow.</summary>
    public static readonly TimeSpan ThrottleDelay = TimeSpan.FromMinutes(2);

    /// <summary>
    /// UIDs per FETCH command: FetchSummariesAsync sends 450 UIDs as 200, 200 and 50.
    /// GetSeenFlagsAsync uses five times this.
    /// </summary>
    private const int FetchBatch = 200;

    private readonly IImapClientFactory _factory;
    /// <summary>
    /// When set and it handles the account, connections sign in with OAuth2 instead of a password.
    /// </summary>
    private readonly IMailOAuthTokenSource? _oauth;
    /// <summary>
    /// One Connection per ClientType. The factory builds each client by its type, and each gate
    /// lets one operation at a time use that client.
    /// </summary>
    private readonly Connection _interactive = new(ClientType.Interactive);
    private readonly Connection _sync = new(ClientType.BackgroundSync);
    private readonly Connection _idle = new(ClientType.RealtimeIdle);

    private EmailAccount? _account;
    /// <summary>
    /// Taken from the server on each connect; '/' until the first connection reports one.
    /// </summary>
    private char _delimiter = '/';

    private readonly object _backoffGate = new();
    /// <summary>
    /// Back-off state, read and written only under _backoffGate. While _lastConnectError is set,
    /// connects before _nextConnectUtc fail at once, and _transientDelay is the last transient
    /// wait, used to work out the next one.
    /// </summary>
    private DateTime _nextConnectUtc = DateTime.MinValue;
    private TimeSpan _transientDelay = TimeSpan.Zero;
    private Exception? _lastConnectError;
    private SyncFailureKind _lastConnectKind;

    /// <summary>
    /// Guards _idleDone, _idlePaused and the swapping of _resumed between the IDLE loop and the
    /// calls that stop or wake it.
    /// </summary>
    private readonly object _idleGate = new();
    /// <summary>
    /// The running IDLE's cancellation source, or null when none is running. Cancelling it ends the
    /// IDLE or the polling loop.
    /// </summary>
    private CancellationTokenSource? _idleDone;
    private bool _idlePaused;
    /// <summary>
    /// Completed and replaced by Signal. WaitForNewEmailsAsync waits on the current one while it is
    /// meant to stay quiet.
    /// </summary>
    private TaskCompletionSource _resumed = NewSignal();
    private bool _keepAliveEnabled = true;
    private bool _disposed;

    public ImapEmailService(IImapClientFactory clientFactory, IMailOAuthTokenSource? oauth = null)
    {
        _factory = clientFactory;
        _oauth = oauth;
    }

    private sealed class Connection
    {
        public Connection(ClientType type) => Type = type;
        public ClientType Type { get; }
        /// <summary>
        /// Only one holder at a time. RunAsync and DisposeAsync wait on it, DropAll only tries it,
        /// and StopIdleAsync passes through it to wait for the IDLE to end.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);
        /// <summary>
        /// Set and cleared only while Gate is held.
        /// </summary>
        public ImapClient? Client { get; set; }
    }

    /// <summary>
    /// Whether the long-lived connections (IDLE, polling) may use the network. Turning it off ends
    /// the IDLE that is running; turning it on lets the listener reconnect at once.
    /// </summary>
    public bool KeepAliveEnabled
    {
        get => _keepAliveEnabled;
        set
        {
            // Setting the same value again does nothing, so neither the signal nor the cancel
            // fires twice.
            if (_keepAliveEnabled == value) return;
            _keepAliveEnabled = value;
            if (value)
            {
                // Wakes a listener waiting quietly in WaitForNewEmailsAsync, so it reconnects now
                // instead of after up to IdleRenewal.
                Signal();
            }
            else
            {
                // The running IDLE ends, and the next WaitForNewEmailsAsync call sees keep-alive
                // off and waits quietly.
                CancelIdle();
            }
        }
    }

    /// <summary>
    /// Only the interactive connection counts; the sync and IDLE connections may be up while this
    /// is false.
    /// </summary>
    public bool IsConnected => _interactive.Client is { IsConnected: true, IsAuthenticated: true };

    // ───────────────────────────── credentials and back-off ─────────────────────────────

    public void SetCredentials(EmailAccount account)
    {
        var previous = _account;
        _account = account;
        // Every credentials call clears the back-off, even for the same account, so corrected
        // details are tried straight away.
        ResetConnectBackoff();

        // A different server or address means the open connections belong to someone else's
        // session; they are dropped and the next call connects with the new details.
        if (previous != null && (!ReferenceEquals(previous, account)
            || !string.Equals(previous.ImapServer, account.ImapServer, StringComparison.OrdinalIgnoreCase)
            || previous.ImapPort != account.ImapPort))
        {
            // Any account object other than the previous one drops the idle interactive and sync
            // connections. The first call, with no previous account, drops nothing. The IDLE
            // connection's client stays; only its IDLE is cancelled.
            DropAll();
        }
    }

    public EmailAccount GetAccount() => _account!;

    public async Task InitializeAsync(EmailAccount account)
    {
        SetCredentials(account);
        await ConnectAsync();
    }

    public async Task ConnectAsync()
    {
        // Runs an empty operation on the interactive connection, so connecting, signing in and any
        // back-off error happen just as for a real call.
        await RunAsync(_interactive, _ => Task.FromResult(true), CancellationToken.None);
    }

    /// <summary>Forgets earlier connect failures, so the next call connects straight away.</summary>
    public void ResetConnectBackoff()
    {
        lock (_backoffGate)
        {
            _nextConnectUtc = DateTime.MinValue;
            _transientDelay = TimeSpan.Zero;
            _lastConnectError = null;
        }
        // Also wakes a quiet IDLE listener so it can try again straight away.
        Signal();
    }

    private void ThrowIfBackingOff()
    {
        lock (_backoffGate)
        {
            // With no recorded error, or once the wait has passed, the connect goes ahead.
            // Otherwise an exception of the recorded kind is thrown without using the network:
            // after a throttle 30 seconds ago, connects throw ImapConnectThrottledException for
            // the next 90 seconds.
            if (_lastConnectError == null || DateTime.UtcNow >= _nextConnectUtc) return;
            const string waiting = "The mail server connection failed recently; waiting before trying again.";
            throw _lastConnectKind switch
            {
                SyncFailureKind.Authentication => new AuthenticationException(waiting, _lastConnectError),
                SyncFailureKind.Throttled => new ImapConnectThrottledException(waiting),
                _ => new ImapOperationException(waiting, _lastConnectError),
            };
        }
    }

    private void RecordConnectFailure(Exception ex)
    {
        // SyncBackoff.Classify picks the kind. The kind decides both the wait and the exception
        // ThrowIfBackingOff will raise.
        var kind = SyncBackoff.Classify(ex);
        lock (_backoffGate)
        {
            _lastConnectError = ex;
            _lastConnectKind = kind;
            TimeSpan wait;
            switch (kind)
            {
                case SyncFailureKind.Authentication:
                    wait = SyncBackoff.AuthFailureDelay;
                    break;
                case SyncFailureKind.Throttled:
                    wait = ThrottleDelay;
                    break;
                default:
                    // Transient waits chain: the next delay is worked out from the previous one,
                    // which RecordConnectSuccess resets to zero, then jittered with a random
                    // fraction in [0, 1).
                    _transientDelay = SyncBackoff.NextTransientDelay(_transientDelay);
                    wait = SyncBackoff.WithJitter(_transientDelay, Random.Shared.NextDouble());
                    break;
            }
            // The wait counts from now, and the interactive, sync and IDLE connections all share
            // it.
            _nextConnectUtc = DateTime.UtcNow + wait;
        }
    }

    private void RecordConnectSuccess()
    {
        lock (_backoffGate)
        {
            _lastConnectError = null;
            _transientDelay = TimeSpan.Zero;
            _nextConnectUtc = DateTime.MinValue;
        }
    }

    // ───────────────────────────── connections ─────────────────────────────

    private async Task<ImapClient> EnsureConnectedAsync(Connection connection, CancellationToken ct)
    {
        // A live, signed-in client is reused without checking the back-off.
        if (connection.Client is { IsConnected: true, IsAuthenticated: true } live)
            return live;

        var account = _account ?? throw new InvalidOperationException("No mail account is set for this connection.");
        // Checked before the old client is dropped, so while backing off the stale client stays in
        // its slot and no socket is opened.
        ThrowIfBackingOff();
        // Whatever is still in the slot is dead or not signed in; it is closed before a new client
        // replaces it.
        Drop(connection);

        var client = _factory.CreateClient(connection.Type);
        try
        {
            // MailTransportSecurity.ForImap picks the TLS mode from the port and the account's
            // unencrypted-IMAP setting.
            await client.ConnectAsync(account.ImapServer, account.ImapPort,
                MailTransportSecurity.ForImap(account.ImapPort, account.AllowUnencryptedImap), ct);

            if (_oauth != null && _oauth.Handles(account))
            {
                // A fresh token per connection: it is renewed first when it is near expiry.
                var token = await _oauth.GetAccessTokenAsync(account, ct);
                // SASL OAuth2 sign-in with the account's address as the user name.
                await client.AuthenticateAsync(new SaslMechanismOAuth2(account.EmailAddress, token), ct);
            }
            else
            {
                var password = account.Password;
                // The plain password wins; the stored encrypted one is used when it is empty (it is
                // cleared from the account once the account has been saved).
                if (string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(account.EncryptedPassword))
                    password = SecureCredentialHelper.DecryptPassword(account.EncryptedPassword) ?? string.Empty;

                // Thrown inside the try, so Translate returns it unchanged and it is recorded
                // through RecordConnectFailure like any failed connect.
                if (string.IsNullOrEmpty(password))
                    throw new InvalidOperationException("No valid password found for this account.");

                await client.AuthenticateAsync(account.EmailAddress, password, ct);
            }

            // The first personal namespace's separator wins. Without namespaces, the Inbox's
            // separator is used unless it is NUL; otherwise the previous value stays.
            if (client.PersonalNamespaces.Count > 0)
                _delimiter = client.PersonalNamespaces[0].DirectorySeparator;
            else if (client.Inbox?.DirectorySeparator is char separator and not '\0')
                _delimiter = separator;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation the caller asked for is not a server failure, so the back-off is left
            // untouched.
            client.Dispose();
            throw;
        }
        catch (Exception ex)
        {
            client.Dispose();
            var failure = Translate(ex);
            RecordConnectFailure(failure);
            // An exception that Translate passed through unchanged is rethrown with its original
            // stack trace.
            if (ReferenceEquals(failure, ex)) throw;
            throw failure;
        }

        // The back-off is cleared before the client is placed on the connection.
        RecordConnectSuccess();
        connection.Client = client;
        return client;
    }

    /// <summary>
    /// A refusal that reads like rate limiting becomes <see cref="ImapConnectThrottledException"/>;
    /// other non-auth failures are wrapped in <see cref="ImapOperationException"/> with the cause
    /// kept as the inner exception.
    /// </summary>
    private static Exception Translate(Exception ex)
    {
        // Matching looks only at the message text and ignores case. An AuthenticationException
        // reading "Too many login attempts" becomes a throttle, while the same text on an
        // IOException is wrapped as an ordinary failure.
        var text = ex.Message ?? string.Empty;
        if (ex is AuthenticationException or ImapCommandException
            && (text.Contains("UNAVAILABLE", StringComparison.OrdinalIgnoreCase)
                || text.Contains("too many", StringComparison.OrdinalIgnoreCase)
                || text.Contains("throttl", StringComparison.OrdinalIgnoreCase)
                || text.Contains("rate limit", StringComparison.OrdinalIgnoreCase)))
        {
            return new ImapConnectThrottledException("The mail server asked to slow down: " + text);
        }

        // These pass through unchanged, so callers and SyncBackoff.Classify see the real type; a
        // wrong password stays an AuthenticationException.
        if (ex is AuthenticationException or MailSignInRequiredException or InvalidOperationException
            or NotSupportedException)
            return ex;

        return new ImapOperationException("Couldn't connect to the mail server.", ex);
    }

    /// <summary>
    /// Errors meaning the socket or session can't be used any more. RunAsync drops the connection
    /// on these so the next call reconnects.
    /// </summary>
    private static bool IsConnectionLost(Exception ex) =>
        ex is ServiceNotConnectedException or ServiceNotAuthenticatedException or ImapProtocolException
            or IOException or SocketException;

    private static void Drop(Connection connection)
    {
        // The slot is emptied before disconnecting, so even a failing disconnect leaves no
        // reference to the old client.
        var client = connection.Client;
        connection.Client = null;
        if (client == null) return;
        try
        {
            // A LOGOUT is tried only while the client still reports a connection; any failure is
            // ignored below.
            if (client.IsConnected) client.Disconnect(true);
        }
        catch
        {
            // The connection is being thrown away either way.
        }
        client.Dispose();
    }

    private void DropAll()
    {
        // The IDLE connection is only told to stop; its client is not closed here.
        CancelIdle();
        foreach (var connection in new[] { _interactive, _sync })
        {
            // Only a connection nobody is using is closed here; a busy one is closed by its user
            // when it fails or finds the account changed.
            if (connection.Gate.Wait(0))
            {
                try { Drop(connection); }
                finally { connection.Gate.Release(); }
            }
        }
    }

    /// <summary>
    /// Runs one operation on a connection, connecting first when needed. A connection found dead
    /// before the command went out is reopened once; a failure mid-command drops the connection
    /// and is reported, because repeating a move or an append could do it twice.
    /// </summary>
    private async Task<T> RunAsync<T>(Connection connection, Func<ImapClient, Task<T>> operation, CancellationToken ct)
    {
        // Calls started after DisposeAsync has set the flag fail here, without waiting on a gate.
        if (_disposed) throw new ObjectDisposedException(nameof(ImapEmailService));
        // One operation per connection at a time; the gate is released in finally whatever
        // happens.
        await connection.Gate.WaitAsync(ct);
        try
        {
            var client = await EnsureConnectedAsync(connection, ct);
            try
            {
                return await operation(client);
            }
            catch (Exception ex) when (ex is ServiceNotConnectedException or ServiceNotAuthenticatedException)
            {
                // The client reported it was not connected or not signed in before anything went
                // out, so one reconnect and one repeat are safe. A failure of the repeat is passed
                // on.
                Drop(connection);
                client = await EnsureConnectedAsync(connection, ct);
                return await operation(client);
            }
            catch (Exception ex) when (IsConnectionLost(ex))
            {
                // Any other lost-connection error may have come mid-command, so the client is
                // dropped and the error passed on without a retry.
                Drop(connection);
                throw;
            }
        }
        finally
        {
            connection.Gate.Release();
        }
    }

    /// <summary>
    /// Adapter for operations that return nothing; the placeholder true is discarded.
    /// </summary>
    private Task RunAsync(Connection connection, Func<ImapClient, Task> operation, CancellationToken ct) =>
        RunAsync(connection, async client => { await operation(client); return true; }, ct);

    /// <summary>
    /// Lets callers outside the class run their own commands on the background-sync connection,
    /// under the same gate and reconnect rules.
    /// </summary>
    public Task ExecuteSyncAsync(Func<ImapClient, Task> operation) =>
        RunAsync(_sync, operation, CancellationToken.None);

    /// <summary>
    /// Selects the folder unless it is already open with enough access. With
    /// <paramref name="refresh"/> an already open folder is brought up to date first (NOOP), so
    /// messages another session added or expunged meanwhile are counted.
    /// </summary>
    private static async Task<IMailFolder> OpenAsync(ImapClient client, string folderPath, FolderAccess access,
        CancellationToken ct, bool refresh = false)
    {
        var folder = await GetFolderAsync(client, folderPath, ct);
        // A read-only folder is reopened when write access is wanted. A folder already open
        // read-write also serves read-only callers.
        if (!folder.IsOpen || (access == FolderAccess.ReadWrite && folder.Access != FolderAccess.ReadWrite))
            await folder.OpenAsync(access, ct);
        else if (refresh)
            await client.NoOpAsync(ct);
        return folder;
    }

    private static async Task<IMailFolder> GetFolderAsync(ImapClient client, string folderPath, CancellationToken ct)
    {
        // An empty path and INBOX in any casing both mean the client's Inbox object, so the Inbox
        // resolves without a server lookup.
        if (string.IsNullOrEmpty(folderPath) || folderPath.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
            return client.Inbox;
        return await client.GetFolderAsync(folderPath, ct);
    }

    /// <summary>
    /// Where new top-level folders go: the first personal namespace, else the Inbox's parent, else
    /// the Inbox itself when it has no parent.
    /// </summary>
    private static IMailFolder PersonalRoot(ImapClient client) =>
        client.PersonalNamespaces.Count > 0 ? client.GetFolder(client.PersonalNamespaces[0]) : client.Inbox.ParentFolder ?? client.Inbox;

    // ───────────────────────────── folders ─────────────────────────────

    public async Task<bool> CanOpenFolderAsync(string folderPath)
    {
        try
        {
            return await RunAsync(_interactive, async client =>
            {
                var folder = await GetFolderAsync(client, folderPath, CancellationToken.None);
                // A folder that is only a hierarchy node, or doesn't exist, can't be selected.
                if ((folder.Attributes & (FolderAttributes.NoSelect | FolderAttributes.NonExistent)) != 0) return false;
                // Opening it for real shows the server lets this account select it.
                await folder.OpenAsync(FolderAccess.ReadOnly);
                return true;
            }, CancellationToken.None);
        }
        catch (Exception ex) when (ex is FolderNotFoundException or ImapCommandException or FolderNotOpenException)
        {
            // Only these failures mean no; connection and back-off errors are passed on.
            return false;
        }
    }

    public Task<List<Folder>> GetFoldersAsync() => ListFoldersAsync(selectableOnly: false);

    public Task<List<Folder>> GetFoldersForSyncAsync() => ListFoldersAsync(selectableOnly: true);

    private Task<List<Folder>> ListFoldersAsync(bool selectableOnly) =>
        RunAsync(_interactive, async client =>
        {
            // The Inbox is added first, so it is listed first and appears even when no namespace
            // listing includes it.
            var listed = new List<IMailFolder> { client.Inbox };
            foreach (var ns in client.PersonalNamespaces)
                listed.AddRange(await client.GetFoldersAsync(ns, StatusItems.None, false));

            var accountId = _account?.Id ?? string.Empty;
            var folders = new List<Folder>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var f in listed)
            {
                // Entries without a name, or marked as nonexistent, are skipped.
                if (string.IsNullOrEmpty(f.FullName) || (f.Attributes & FolderAttributes.NonExistent) != 0) continue;
                if (selectableOnly && (f.Attributes & FolderAttributes.NoSelect) != 0) continue;
                // The Inbox is always reported as INBOX whatever casing its full name has, and the
                // seen set keeps any path from appearing twice.
                var path = f == client.Inbox ? "INBOX" : f.FullName;
                if (!seen.Add(path)) continue;
                // An empty or missing parent name makes a top-level folder.
                var parent = f.ParentFolder?.FullName;
                folders.Add(new Folder
                {
                    Name = f.Name,
                    Path = path,
                    ParentPath = string.IsNullOrEmpty(parent) ? string.Empty : parent,
                    AccountId = accountId,
                });
            }
            return folders;
        }, CancellationToken.None);

    public char GetPathDelimiter() => _delimiter;

    /// <summary>Creates the folder and any missing folders above it.</summary>
    public Task CreateFolderAsync(string fullPath) =>
        RunAsync(_interactive, async client =>
        {
            // A/B/C with '/' walks to A and then A/B, creating each one that is missing, then
            // creates C under B. Empty segments from doubled delimiters are dropped.
            var segments = fullPath.Split(_delimiter, StringSplitOptions.RemoveEmptyEntries);
            var parent = PersonalRoot(client);
            for (var i = 0; i < segments.Length - 1; i++)
            {
                var path = string.Join(_delimiter, segments.Take(i + 1));
                try
                {
                    parent = await GetFolderAsync(client, path, CancellationToken.None);
                }
                catch (FolderNotFoundException)
                {
                    // A missing intermediate folder is created under the last folder found or
                    // created.
                    parent = await parent.CreateAsync(segments[i], true);
                }
            }
            await parent.CreateAsync(segments[^1], true);
        }, CancellationToken.None);

    public Task CreateFolderAsync(string folderName, string parentPath) =>
        RunAsync(_interactive, async client =>
        {
            // An empty parent path creates the folder at the personal root.
            var parent = string.IsNullOrEmpty(parentPath)
                ? PersonalRoot(client)
                : await GetFolderAsync(client, parentPath, CancellationToken.None);
            await parent.CreateAsync(folderName, true);
        }, CancellationToken.None);

    public Task RenameFolderAsync(string oldPath, string newLeafName) =>
        RunAsync(_interactive, async client =>
        {
            var folder = await client.GetFolderAsync(oldPath);
            // A folder with no parent is renamed under the personal root; either way only the last
            // name changes.
            var parent = folder.ParentFolder ?? PersonalRoot(client);
            // Closed first when it is the selected folder, before the rename goes out.
            if (folder.IsOpen) await folder.CloseAsync();
            await folder.RenameAsync(parent, newLeafName);
        }, CancellationToken.None);

    public Task DeleteFolderAsync(string folderPath) =>
        RunAsync(_interactive, async client =>
        {
            var folder = await client.GetFolderAsync(folderPath);
            // Closed first when it is the selected folder, then deleted.
            if (folder.IsOpen) await folder.CloseAsync();
            await folder.DeleteAsync();
        }, CancellationToken.None);

    /// <summary>
    /// Junk is never created; with no match the result is an empty string.
    /// </summary>
    public async Task<string> GetJunkFolderAsync() =>
        await FindSpecialFolderAsync(SpecialFolder.Junk, FolderAttributes.Junk, FolderKindHelper.IsJunkOrSpamPath, createAs: null);

    /// <summary>
    /// Sent and Archive are created at the personal root when neither a server marking nor the
    /// names below find one.
    /// </summary>
    public async Task<string> GetSentFolderAsync() =>
        await FindSpecialFolderAsync(SpecialFolder.Sent, FolderAttributes.Sent,
            p => LeafIs(p, "Sent", "Sent Items", "Sent Mail", "Sent Messages"), createAs: "Sent");

    public async Task<string> GetArchiveFolderAsync() =>
        await FindSpecialFolderAsync(SpecialFolder.Archive, FolderAttributes.Archive,
            p => LeafIs(p, "Archive", "Archives"), createAs: "Archive");

    /// <summary>
    /// Drafts is found or created the same way; AppendMessageAsync and DeleteDraftAsync use it.
    /// </summary>
    private Task<string> FindDraftsFolderAsync() =>
        FindSpecialFolderAsync(SpecialFolder.Drafts, FolderAttributes.Drafts, FolderKindHelper.IsDraftsPath, createAs: "Drafts");

    private static bool LeafIs(string path, params string[] names)
    {
        var leaf = path;
        // The leaf is whatever follows the last '/' or '.', whichever comes later, so INBOX.Sent
        // and Mail/Sent both match Sent. A trailing delimiter leaves the whole path to be
        // compared.
        var i = Math.Max(leaf.LastIndexOf('/'), leaf.LastIndexOf('.'));
        if (i >= 0 && i < leaf.Length - 1) leaf = leaf[(i + 1)..];
        return names.Any(n => leaf.Equals(n, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The folder the server marks with the special use (RFC 6154), else the first folder with a
    /// well-known name. When there is none and <paramref name="createAs"/> is given, a top-level
    /// folder of that name is created; otherwise the result is empty.
    /// </summary>
    private Task<string> FindSpecialFolderAsync(SpecialFolder kind, FolderAttributes attribute,
        Func<string, bool> nameMatches, string? createAs) =>
        RunAsync(_interactive, async client =>
        {
            // Lookup by special use is tried only when the server advertises SPECIAL-USE or XLIST;
            // otherwise only the listing below is searched.
            if ((client.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0)
            {
                try
                {
                    // A server can have the capability yet mark no folder for this role; a null
                    // result falls through as well.
                    if (client.GetFolder(kind) is { } special) return special.FullName;
                }
                catch (NotSupportedException)
                {
                    // Fall through to the listing below.
                }
            }

            var all = new List<IMailFolder>();
            foreach (var ns in client.PersonalNamespaces)
                all.AddRange(await client.GetFoldersAsync(ns, StatusItems.None, false));

            // A folder marked with the attribute wins over one matched by name. A name match must
            // also be selectable, and the first in listing order is taken.
            var found = all.FirstOrDefault(f => (f.Attributes & attribute) != 0)
                        ?? all.FirstOrDefault(f => (f.Attributes & FolderAttributes.NoSelect) == 0 && nameMatches(f.FullName));
            if (found != null) return found.FullName;
            if (createAs == null) return string.Empty;

            // Created as a message folder under the personal root. The full name is returned, so
            // it includes any namespace prefix.
            var created = await PersonalRoot(client).CreateAsync(createAs, true);
            return created.FullName;
        }, CancellationToken.None);

    // ───────────────────────────── listing messages ─────────────────────────────

    private static readonly HeaderId[] PriorityHeaders = { HeaderId.Importance, HeaderId.XPriority, HeaderId.Priority };

    /// <summary>
    /// Everything the list view needs in one FETCH. BodyStructure feeds the attachment, meeting,
    /// signed and encrypted flags, PreviewText feeds the preview, and PriorityHeaders is fetched
    /// alongside for IsHighPriority.
    /// </summary>
    private const MessageSummaryItems SummaryItems =
        MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Flags
        | MessageSummaryItems.InternalDate | MessageSummaryItems.Size | MessageSummaryItems.BodyStructure
        | MessageSummaryItems.References | MessageSummaryItems.PreviewText;

    public Task<List<EmailMessage>> GetEmails(string folderName, int count) =>
        RunAsync(_sync, async client =>
        {
            // refresh sends NOOP to an already open folder, so Count and SEARCH see messages
            // delivered or expunged through other sessions.
            var folder = await OpenAsync(client, folderName, FolderAccess.ReadOnly, CancellationToken.None, refresh: true);
            // An empty folder or a count of zero or less returns without a SEARCH.
            if (folder.Count == 0 || count <= 0) return new List<EmailMessage>();
            var uids = await folder.SearchAsync(SearchQuery.All);
            // UIDs rise with arrival, so the highest ones are the newest: count 50 in a folder of
            // 1200 takes the top 50 UIDs.
            var newest = uids.OrderByDescending(u => u.Id).Take(count).ToList();
            return await FetchSummariesAsync(folder, folderName, newest, CancellationToken.None);
        }, CancellationToken.None);

    public Task<HashSet<uint>> GetAllEmailUidsAsync(string folderName) =>
        RunAsync(_sync, async client =>
        {
            var folder = await OpenAsync(client, folderName, FolderAccess.ReadOnly, CancellationToken.None, refresh: true);
            if (folder.Count == 0) return new HashSet<uint>();
            var uids = await folder.SearchAsync(SearchQuery.All);
            // Only the UID numbers come back; no FETCH is made.
            return uids.Select(u => u.Id).ToHashSet();
        }, CancellationToken.None);

    public Task<List<EmailMessage>> GetEmailSummariesByUidAsync(string folderName, IEnumerable<uint> uids)
    {
        // Duplicates are removed first, and an empty request returns without taking the sync
        // connection.
        var wanted = uids.Distinct().Select(u => new UniqueId(u)).ToList();
        if (wanted.Count == 0) return Task.FromResult(new List<EmailMessage>());
        return RunAsync(_sync, async client =>
        {
            // UIDs the server no longer has are simply absent from the FETCH result.
            var folder = await OpenAsync(client, folderName, FolderAccess.ReadOnly, CancellationToken.None);
            return await FetchSummariesAsync(folder, folderName, wanted, CancellationToken.None);
        }, CancellationToken.None);
    }

    public Task<List<EmailMessage>> GetRecentEmailsAsync(string folderName, int days) =>
        RunAsync(_sync, async client =>
        {
            var folder = await OpenAsync(client, folderName, FolderAccess.ReadOnly, CancellationToken.None, refresh: true);
            // The search works on dates only: days 7 searches from the start of the local day
            // seven days back. Negative days count as 0, which means today only.
            var uids = await folder.SearchAsync(SearchQuery.DeliveredAfter(DateTime.Today.AddDays(-Math.Max(days, 0))));
            return await FetchSummariesAsync(folder, folderName, uids, CancellationToken.None);
        }, CancellationToken.None);

    private async Task<List<EmailMessage>> FetchSummariesAsync(IMailFolder folder, string folderPath,
        IList<UniqueId> uids, CancellationToken ct)
    {
        var result = new List<EmailMessage>(uids.Count);
        // One request object is reused for every batch.
        var request = new FetchRequest(SummaryItems, PriorityHeaders);
        // UIDs go to the server in slices of FetchBatch. Results keep the order the server returns
        // them in, batch after batch.
        for (var start = 0; start < uids.Count; start += FetchBatch)
        {
            var batch = uids.Skip(start).Take(FetchBatch).ToList();
            foreach (var summary in await folder.FetchAsync(batch, request, ct))
                result.Add(ToEmailMessage(summary, folderPath));
        }
        return result;
    }

    private EmailMessage ToEmailMessage(IMessageSummary summary, string folderPath)
    {
        var envelope = summary.Envelope;
        // Envelope fields fill the headers. Without an envelope, Subject, From and To are empty
        // and Cc and Bcc null. The received date prefers the server's INTERNALDATE, then the Date
        // header, then now.
        var email = new EmailMessage
        {
            Uid = summary.UniqueId.Id,
            AccountId = _account?.Id ?? string.Empty,
            FolderPath = folderPath,
            Subject = envelope?.Subject ?? string.Empty,
            From = envelope?.From?.ToString() ?? string.Empty,
            To = envelope?.To?.ToString() ?? string.Empty,
            Cc = envelope?.Cc is { Count: > 0 } cc ? cc.ToString() : null,
            Bcc = envelope?.Bcc is { Count: > 0 } bcc ? bcc.ToString() : null,
            MessageId = envelope?.MessageId,
            InReplyTo = envelope?.InReplyTo,
            References = summary.References is { Count: > 0 } refs ? string.Join(" ", refs) : null,
            Preview = (summary.PreviewText ?? string.Empty).Trim(),
            IsRead = summary.Flags?.HasFlag(MessageFlags.Seen) == true,
            ReceivedDate = (summary.InternalDate ?? envelope?.Date ?? DateTimeOffset.UtcNow).UtcDateTime,
        };

        // Body is null when the server sent no BODYSTRUCTURE; the structure-based flags then keep
        // their defaults.
        if (summary.Body != null)
        {
            email.HasAttachments = summary.Attachments.Any();
            var parts = summary.BodyParts.ToList();
            // Any text/calendar part anywhere in the structure marks the message as a likely
            // meeting.
            email.IsLikelyMeeting = parts.Any(p => p.ContentType.IsMimeType("text", "calendar"));
            email.IsSigned = summary.Body.ContentType.IsMimeType("multipart", "signed");
            // Encrypted means top-level S/MIME that is neither multipart/signed nor of smime-type
            // signed-data, which only carries a signature.
            email.IsEncrypted = SMimeService.IsSMime(summary.Body.ContentType) && !email.IsSigned
                && !string.Equals(summary.Body.ContentType.Parameters["smime-type"], "signed-data", StringComparison.OrdinalIgnoreCase);
        }

        // Reads the headers fetched through PriorityHeaders; without them the message is not high
        // priority.
        email.IsHighPriority = IsHighPriority(summary.Headers);
        email.GenerateId();
        return email;
    }

    private static bool IsHighPriority(HeaderList? headers)
    {
        if (headers == null) return false;
        var importance = headers[HeaderId.Importance];
        if (importance != null && importance.Trim().Equals("high", StringComparison.OrdinalIgnoreCase)) return true;
        var priority = headers[HeaderId.Priority];
        if (priority != null && priority.Trim().Equals("urgent", StringComparison.OrdinalIgnoreCase)) return true;
        // X-Priority: 1 (Highest) or 2 (High).
        var x = headers[HeaderId.XPriority]?.Trim();
        return !string.IsNullOrEmpty(x) && (x[0] == '1' || x[0] == '2');
    }

    // ───────────────────────────── bodies and attachments ─────────────────────────────

    public Task<(string Body, List<AttachmentInfo> Attachments)> GetEmailBodyAsync(string folderPath, uint uid) =>
        GetEmailBodyAsync(folderPath, uid, null, CancellationToken.None);

    public async Task<(string Body, List<AttachmentInfo> Attachments)> GetEmailBodyAsync(string folderPath, uint uid,
        Action<string>? onTextReady, CancellationToken cancellationToken)
    {
        // Bodies for the reading pane use the interactive connection, so they don't wait behind a
        // running sync.
        var message = await GetMessageAsync(_interactive, folderPath, uid, cancellationToken);
        var (html, attachments, _) = Render(message);
        onTextReady?.Invoke(html);
        return (html, attachments);
    }

    public async Task<(string Body, List<AttachmentInfo> Attachments)> GetEmailBodyForPrefetchAsync(string folderPath,
        uint uid, int maxBytes, CancellationToken cancellationToken)
    {
        // Prefetch runs on the sync connection, which leaves the interactive one free for what the
        // user opens.
        return await RunAsync(_sync, async client =>
        {
            var folder = await OpenAsync(client, folderPath, FolderAccess.ReadOnly, cancellationToken);
            var id = new UniqueId(uid);
            var summaries = await folder.FetchAsync(new[] { id },
                MessageSummaryItems.UniqueId | MessageSummaryItems.Size | MessageSummaryItems.BodyStructure, cancellationToken);
            // A UID the server no longer has comes back as no summary and is reported as not
            // found.
            var summary = summaries.FirstOrDefault() ?? throw new MessageNotFoundException("The message is no longer in this folder.");

            // Small enough, or in a form only the whole message can open: take all of it.
            if ((summary.Size ?? 0) <= maxBytes || summary.Body == null || SMimeService.IsSMime(summary.Body.ContentType))
            {
                // With maxBytes 100000, these are all downloaded whole and rendered: a 40000-octet
                // message, a message with no size or no structure, and an S/MIME message.
                var message = await folder.GetMessageAsync(id, cancellationToken);
                var (html, attachments, _) = Render(message);
                return (html, attachments);
            }

            // Too big: only the text is fetched; the attachments are listed from the structure and
            // downloaded when someone asks for them.
            string text;
            // Only the chosen text part is downloaded: the HTML body if there is one, else the
            // plain text wrapped as HTML, else nothing.
            if (summary.HtmlBody != null && await folder.GetBodyPartAsync(id, summary.HtmlBody, cancellationToken) is TextPart htmlPart)
            {
                text = htmlPart.Text;
            }
            else if (summary.TextBody != null && await folder.GetBodyPartAsync(id, summary.TextBody, cancellationToken) is TextPart textPart)
            {
                text = PlainToHtml(textPart.Text);
            }
            else
            {
                text = string.Empty;
            }

            // Sizes here are the parts' octet counts from the body structure, not the decoded
            // sizes Render works out. Index follows the order of summary.Attachments.
            var listed = summary.Attachments.Select((a, i) => new AttachmentInfo
            {
                FileName = a.FileName ?? "Unknown",
                ContentType = a.ContentType.MimeType,
                ContentId = a.ContentId ?? string.Empty,
                FileSize = a.Octets,
                IsInline = a.ContentDisposition?.IsAttachment == false,
                Index = i,
            }).ToList();
            // Unlike Render, this path inlines no cid images, adds no invite marker and raises no
            // calendar event.
            return (text, listed);
        }, cancellationToken);
    }

    public async Task DownloadAttachmentAsync(string folderPath, uint emailUid, string fileName, string savePath, int index = -1)
    {
        // Writes the bytes to savePath, creating its directory first when the path names one.
        var bytes = await DownloadAttachmentBytesAsync(folderPath, emailUid, fileName, index);
        var directory = Path.GetDirectoryName(savePath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        await File.WriteAllBytesAsync(savePath, bytes);
    }

    public async Task<byte[]> DownloadAttachmentBytesAsync(string folderPath, uint emailUid, string fileName, int index = -1)
    {
        var message = await GetMessageAsync(_interactive, folderPath, emailUid, CancellationToken.None);
        // raiseCalendar is off, so downloading an attachment doesn't fire CalendarPartFetched.
        var (_, infos, parts) = Render(message, raiseCalendar: false);
        return await AttachmentBytesAsync(infos, parts, fileName, index);
    }

    /// <summary>
    /// The decoded bytes of the part the UI asked for, picked by <see cref="AttachmentPick"/> (the
    /// remembered index when the name there still matches, else the name). Shared with Gmail.
    /// </summary>
    internal static async Task<byte[]> AttachmentBytesAsync(List<AttachmentInfo> infos, List<MimeEntity> parts, string fileName, int index)
    {
        // The info list and the part list run in the same order, so a part's position in parts
        // finds its file name in infos. AttachmentPick.Choose returns the entity, or null, which
        // becomes the exception.
        var picked = AttachmentPick.Choose(parts, p => infos[parts.IndexOf(p)].FileName, fileName, index)
            ?? throw new FileNotFoundException("The attachment is not in this message any more.");

        using var data = new MemoryStream();
        switch (picked)
        {
            // An attached message is saved whole, headers included. A normal part is decoded from
            // its transfer encoding, and one without content gives an empty array. Anything else,
            // such as a multipart, is written out as MIME.
            case MessagePart attached:
                await attached.Message.WriteToAsync(data);
                break;
            case MimePart part:
                if (part.Content != null) await part.Content.DecodeToAsync(data);
                break;
            default:
                await picked.WriteToAsync(data);
                break;
        }
        return data.ToArray();
    }

    public async Task<byte[]> GetRawMessageAsync(string folderPath, uint uid, CancellationToken cancellationToken = default)
    {
        // MailKit parses the message and writes it back out, so the bytes are a re-serialization
        // of the parsed message.
        var message = await GetMessageAsync(_interactive, folderPath, uid, cancellationToken);
        using var copy = new MemoryStream();
        await message.WriteToAsync(copy, cancellationToken);
        return copy.ToArray();
    }

    private Task<MimeMessage> GetMessageAsync(Connection connection, string folderPath, uint uid, CancellationToken ct) =>
        RunAsync(connection, async client =>
        {
            // refresh makes sure a UID that arrived through the sync connection is known to this
            // session before the FETCH.
            var folder = await OpenAsync(client, folderPath, FolderAccess.ReadOnly, ct, refresh: true);
            return await folder.GetMessageAsync(new UniqueId(uid), ct);
        }, ct);

    /// <summary>
    /// The message as HTML for the reading pane, its attachment list, and the attachment entities
    /// in the same order (the list's Index points into them). Signed or encrypted mail goes
    /// through <see cref="SMimeService.OpenForDisplay"/>.
    /// </summary>
    private (string Html, List<AttachmentInfo> Attachments, List<MimeEntity> Parts) Render(MimeMessage message, bool raiseCalendar = true)
    {
        // Every read that renders with the default raises calendar replies, including a prefetch
        // that downloads the whole message.
        if (raiseCalendar) RaiseCalendarReplies(message);

        if (message.Body != null && SMimeService.IsSMime(message.Body.ContentType))
        {
            var opened = new SMimeService().OpenForDisplay(message);
            // Each attachment's content type is replaced with the MIME type of the part at the
            // same index, up to the shorter list.
            for (var i = 0; i < opened.Attachments.Count && i < opened.Parts.Count; i++)
                opened.Attachments[i].ContentType = opened.Parts[i].ContentType.MimeType;
            return opened;
        }

        var html = message.HtmlBody;
        if (string.IsNullOrEmpty(html))
            html = PlainToHtml(message.TextBody ?? string.Empty);

        // cid images are inlined before the invite marker is appended. Only the first
        // text/calendar part whose text contains METHOD:REQUEST supplies the marker.
        html = InlineCidImages(message, html);
        // An invitation rides along as the marker the reading pane reads its "Add to calendar" from.
        if (message.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.ContentType.IsMimeType("text", "calendar") && p.Text.Contains("METHOD:REQUEST", StringComparison.OrdinalIgnoreCase)) is { } invite)
            html = IcsInvite.AppendMarker(html, invite.Text);

        // Index i is the position in message.Attachments, which AttachmentBytesAsync relies on
        // when it is given this same parts list.
        var parts = message.Attachments.ToList();
        var infos = parts.Select((a, i) => new AttachmentInfo
        {
            FileName = a.ContentDisposition?.FileName ?? (a as MimePart)?.FileName
                       ?? (a is MessagePart mp ? (mp.Message?.Subject ?? "message") + ".eml" : "Unknown"),
            ContentType = a.ContentType.MimeType,
            ContentId = a.ContentId ?? string.Empty,
            IsInline = a.ContentDisposition?.IsAttachment == false,
            FileSize = SizeOf(a),
            Index = i,
        }).ToList();
        return (html, infos, parts);
    }

    /// <summary>Images referenced by cid: are embedded as data: URIs, so the HTML shows without
    /// looking up the other parts.</summary>
    internal static string InlineCidImages(MimeMessage message, string html)
    {
        // Every image part with a Content-ID is decoded, whether or not the HTML refers to it.
        foreach (var image in message.BodyParts.OfType<MimePart>()
                     .Where(m => !string.IsNullOrEmpty(m.ContentId) && m.ContentType.MediaType == "image"))
        {
            using var data = new MemoryStream();
            // A part without content gives a data URI with an empty payload.
            image.Content?.DecodeTo(data);
            // Plain text replacement that ignores case: for a PNG part with Content-ID img1, each
            // cid:img1 becomes data:image/png;base64, followed by the encoded bytes.
            html = html.Replace("cid:" + image.ContentId,
                "data:" + image.ContentType.MimeType + ";base64," + Convert.ToBase64String(data.ToArray()),
                StringComparison.OrdinalIgnoreCase);
        }
        return html;
    }

    private static long SizeOf(MimeEntity entity)
    {
        // Decodes the whole part into memory to count its bytes; other entities report 0.
        if (entity is MimePart { Content: { } content })
        {
            using var counter = new MemoryStream();
            content.DecodeTo(counter);
            return counter.Length;
        }
        return 0;
    }

    /// <summary>
    /// HTML-encoding stops markup in the text from being interpreted, and pre-wrap keeps line
    /// breaks while still wrapping long lines.
    /// </summary>
    private static string PlainToHtml(string text) =>
        "<pre style=\"white-space:pre-wrap;font-family:inherit\">" + System.Net.WebUtility.HtmlEncode(text) + "</pre>";

    private void RaiseCalendarReplies(MimeMessage message)
    {
        // The delegate is read once. Without listeners or an account nothing is scanned.
        var handler = CalendarPartFetched;
        if (handler == null || _account == null) return;
        foreach (var part in message.BodyParts.OfType<TextPart>().Where(p => p.ContentType.IsMimeType("text", "calendar")))
        {
            var ics = part.Text;
            // The Content-Type method parameter decides when it is present, and the text is
            // searched only without it. A part with method=REQUEST and METHOD:REPLY in its text is
            // not raised.
            var method = part.ContentType.Parameters["method"];
            var isReply = string.Equals(method, "REPLY", StringComparison.OrdinalIgnoreCase)
                          || (string.IsNullOrEmpty(method) && ics.Contains("METHOD:REPLY", StringComparison.OrdinalIgnoreCase));
            if (!isReply) continue;
            try
            {
                // Each handler call gets the whole iCalendar text of the part.
                handler(_account, ics);
            }
            catch (Exception ex)
            {
                // A listener's failure must not break reading the message.
                Log.Warning(ex, "[IMAP] calendar reply listener failed");
            }
        }
    }

    // ───────────────────────────── changing messages ─────────────────────────────

    public async Task AppendMessageAsync(MimeMessage message)
    {
        // What the app puts on the server without sending it is a draft.
        var drafts = await FindDraftsFolderAsync();
        // Appended with the Draft and Seen flags. FindDraftsFolderAsync may create Drafts first,
        // on its own turn of the gate.
        await AppendAsync(drafts, message, MessageFlags.Draft | MessageFlags.Seen);
    }

    public async Task AppendSentMessageAsync(MimeMessage message)
    {
        // Appended with only the Seen flag. GetSentFolderAsync creates Sent when none is found.
        var sent = await GetSentFolderAsync();
        await AppendAsync(sent, message, MessageFlags.Seen);
    }

    private Task AppendAsync(string folderPath, MimeMessage message, MessageFlags flags) =>
        RunAsync(_interactive, async client =>
        {
            // Appended without opening the folder, since IMAP APPEND doesn't need it selected.
            var folder = await GetFolderAsync(client, folderPath, CancellationToken.None);
            await folder.AppendAsync(new AppendRequest(message, flags));
        }, CancellationToken.None);

    public Task MoveMessageAsync(uint uid, string sourceFolderPath, string destinationFolderPath) =>
        RunAsync(_interactive, async client =>
        {
            // Refreshed: the UID may have arrived through the sync connection, and a UID the
            // session has not seen yet is silently skipped by the server.
            var source = await OpenAsync(client, sourceFolderPath, FolderAccess.ReadWrite, CancellationToken.None, refresh: true);
            // The destination only has to be looked up, not opened.
            var destination = await GetFolderAsync(client, destinationFolderPath, CancellationToken.None);
            // MailKit uses MOVE when the server has it and COPY + \Deleted + EXPUNGE otherwise.
            await source.MoveToAsync(new UniqueId(uid), destination);
        }, CancellationToken.None);

    /// <summary>Moves the message to Trash; inside Trash it is expunged for good.</summary>
    public async Task DeleteMessageAsync(string folderPath, uint uid)
    {
        // The Trash lookup runs first on its own turn of the gate and creates Trash when none is
        // found.
        var trash = await FindSpecialFolderAsync(SpecialFolder.Trash, FolderAttributes.Trash,
            p => LeafIs(p, "Trash", "Deleted Items", "Deleted Messages"), createAs: "Trash");
        // Compared by full path, ignoring case: a message in Trash is expunged, and one anywhere
        // else is moved there.
        if (!string.Equals(folderPath, trash, StringComparison.OrdinalIgnoreCase))
        {
            await MoveMessageAsync(uid, folderPath, trash);
            return;
        }
        await ExpungeAsync(folderPath, SearchQuery.Uids(new[] { new UniqueId(uid) }));
    }

    /// <summary>A replaced draft is expunged for good, not moved to Trash.</summary>
    public Task DeleteDraftAsync(string folderPath, uint uid) => ExpungeAsync(folderPath, SearchQuery.Uids(new[] { new UniqueId(uid) }));

    public async Task DeleteDraftAsync(string messageId) =>
        await ExpungeAsync(await FindDraftsFolderAsync(), SearchQuery.HeaderContains("Message-ID", messageId));

    private Task ExpungeAsync(string folderPath, SearchQuery query) =>
        RunAsync(_interactive, async client =>
        {
            var folder = await OpenAsync(client, folderPath, FolderAccess.ReadWrite, CancellationToken.None, refresh: true);
            var ids = await folder.SearchAsync(query);
            // Nothing matched, so no flags change and nothing is expunged.
            if (ids.Count == 0) return;
            // Flags are stored silently, so the server sends no FETCH updates back. Without
            // UIDPLUS, the plain EXPUNGE below also removes any other message in the folder
            // already flagged deleted.
            await folder.AddFlagsAsync(ids, MessageFlags.Deleted, true);
            // UID EXPUNGE removes only these messages; without UIDPLUS a plain EXPUNGE is the only way.
            if ((client.Capabilities & ImapCapabilities.UidPlus) != 0)
                await folder.ExpungeAsync(ids);
            else
                await folder.ExpungeAsync();
        }, CancellationToken.None);

    public Task MarkAsReadAsync(string folderPath, uint uid) => SetFlagAsync(folderPath, uid, MessageFlags.Seen, true);

    public Task MarkAsUnreadAsync(string folderPath, uint uid) => SetFlagAsync(folderPath, uid, MessageFlags.Seen, false);

    public Task MarkAsAnsweredAsync(string folderPath, uint uid) => SetFlagAsync(folderPath, uid, MessageFlags.Answered, true);

    private Task SetFlagAsync(string folderPath, uint uid, MessageFlags flag, bool set) =>
        RunAsync(_interactive, async client =>
        {
            // Opened read-write with refresh, so the UID is known to this session and the flag can
            // be stored silently.
            var folder = await OpenAsync(client, folderPath, FolderAccess.ReadWrite, CancellationToken.None, refresh: true);
            if (set)
                await folder.AddFlagsAsync(new UniqueId(uid), flag, true);
            else
                await folder.RemoveFlagsAsync(new UniqueId(uid), flag, true);
        }, CancellationToken.None);

    public async Task<Dictionary<uint, bool>> GetSeenFlagsAsync(string folderPath, IEnumerable<uint> uids)
    {
        var wanted = uids.Distinct().Select(u => new UniqueId(u)).ToList();
        var result = new Dictionary<uint, bool>();
        // With nothing to ask or no account, an empty result comes back without using the network.
        if (wanted.Count == 0 || _account == null) return result;
        try
        {
            // The dictionary is filled inside the operation. On one of the connection errors
            // listed below, any partial result is discarded and an empty one returned.
            return await RunAsync(_sync, async client =>
            {
                var folder = await OpenAsync(client, folderPath, FolderAccess.ReadOnly, CancellationToken.None, refresh: true);
                // Batches of FetchBatch times five, that is 1000 UIDs, each fetching only UID and
                // flags.
                for (var start = 0; start < wanted.Count; start += FetchBatch * 5)
                {
                    var batch = wanted.Skip(start).Take(FetchBatch * 5).ToList();
                    foreach (var s in await folder.FetchAsync(batch, MessageSummaryItems.UniqueId | MessageSummaryItems.Flags))
                        result[s.UniqueId.Id] = s.Flags?.HasFlag(MessageFlags.Seen) == true;
                }
                return result;
            }, CancellationToken.None);
        }
        catch (Exception ex) when (ex is ImapOperationException or AuthenticationException or ImapConnectThrottledException
                                       or ServiceNotConnectedException or IOException or SocketException)
        {
            // Not connected: the cache stays as it is.
            return new Dictionary<uint, bool>();
        }
    }

    public Task<int> EmptyFolderAsync(string folderPath) =>
        RunAsync(_interactive, async client =>
        {
            var folder = await OpenAsync(client, folderPath, FolderAccess.ReadWrite, CancellationToken.None);
            // The folder may open read-only despite the request; then, or when it is empty,
            // nothing is deleted and 0 is returned.
            if (folder.Access != FolderAccess.ReadWrite || folder.Count == 0) return 0;
            var all = await folder.SearchAsync(SearchQuery.All);
            await folder.AddFlagsAsync(all, MessageFlags.Deleted, true);
            // The plain EXPUNGE removes every message flagged deleted. The count returned is what
            // SEARCH ALL found.
            await folder.ExpungeAsync();
            return all.Count;
        }, CancellationToken.None);

    // ───────────────────────────── server search ─────────────────────────────

    public async Task<List<EmailMessage>> SearchServerAsync(string text, CancellationToken cancellationToken)
    {
        var term = ServerSearch.TextFor(text);
        // An empty term returns without taking the sync connection.
        if (string.IsNullOrEmpty(term)) return new List<EmailMessage>();

        return await RunAsync(_sync, async client =>
        {
            var hits = new List<EmailMessage>();
            // The Inbox is searched first. Other folders from the personal namespaces are kept
            // when ServerSearch.ShouldSearchFolder accepts their attributes.
            var folders = new List<IMailFolder> { client.Inbox };
            foreach (var ns in client.PersonalNamespaces)
                folders.AddRange((await client.GetFoldersAsync(ns, StatusItems.None, false, cancellationToken))
                    .Where(f => f != client.Inbox && ServerSearch.ShouldSearchFolder(f.Attributes)));

            // A message matches when the term is in its subject, its From or its body.
            var query = SearchQuery.SubjectContains(term).Or(SearchQuery.FromContains(term)).Or(SearchQuery.BodyContains(term));
            foreach (var folder in folders)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Stops once ServerSearch.TotalCap hits are collected. CapUids is given
                // PerFolderCap and the room left for this folder.
                var remaining = ServerSearch.TotalCap - hits.Count;
                if (remaining <= 0) break;
                try
                {
                    // Each folder is selected in turn on the sync connection, replacing whatever
                    // folder it had open.
                    await folder.OpenAsync(FolderAccess.ReadOnly, cancellationToken);
                    var matches = await folder.SearchAsync(query, cancellationToken);
                    var capped = ServerSearch.CapUids(matches.Select(u => u.Id), ServerSearch.PerFolderCap, remaining);
                    if (capped.Count == 0) continue;
                    // Hits keep their folder's path, with the Inbox reported as INBOX.
                    var path = folder == client.Inbox ? "INBOX" : folder.FullName;
                    hits.AddRange(await FetchSummariesAsync(folder, path, capped.Select(u => new UniqueId(u)).ToList(), cancellationToken));
                }
                catch (ImapCommandException)
                {
                    // A folder that refuses SEARCH is skipped; the others still answer.
                }
            }
            return hits;
        }, cancellationToken);
    }

    // ───────────────────────────── IDLE ─────────────────────────────

    /// <summary>
    /// Waits on the IDLE connection until new mail arrives in <paramref name="folderName"/>, the
    /// IDLE is renewed (<see cref="IdleRenewal"/>), or <see cref="StopIdleAsync"/> ends it. While
    /// IDLE is paused or keep-alive is off it waits for <see cref="ResumeIdleAsync"/> instead.
    /// A server without IDLE is polled.
    /// </summary>
    public async Task WaitForNewEmailsAsync(string folderName)
    {
        Task resumed;
        bool quiet;
        lock (_idleGate)
        {
            // Read together under the lock, so a Signal after this point completes the very task
            // this call is about to wait on.
            resumed = _resumed.Task;
            quiet = _idlePaused || !_keepAliveEnabled || _disposed;
        }
        if (quiet)
        {
            // Keep the caller's loop from spinning while the connection is meant to be quiet.
            await Task.WhenAny(resumed, Task.Delay(IdleRenewal));
            return;
        }

        await RunAsync(_idle, async client =>
        {
            // No refresh: the starting Count is what the selected folder shows now, and only
            // growth beyond it ends the wait early.
            var folder = await OpenAsync(client, folderName, FolderAccess.ReadOnly, CancellationToken.None);
            var known = folder.Count;

            // Times out after IdleRenewal, which ends the IDLE normally so the caller can start a
            // fresh one.
            using var done = new CancellationTokenSource(IdleRenewal);
            lock (_idleGate)
            {
                // Checked again under the lock, because StopIdleAsync or keep-alive off may have
                // come while the folder was opening. Returning here skips IDLE before _idleDone is
                // published.
                if (_idlePaused || !_keepAliveEnabled) return;
                _idleDone = done;
            }

            void OnCountChanged(object? sender, EventArgs e)
            {
                // Only a rise above the starting count ends the wait, so expunges alone keep it
                // idling.
                if (folder.Count > known)
                {
                    // The source may already be disposed when a late notification arrives after
                    // the using block ends.
                    try { done.Cancel(); } catch (ObjectDisposedException) { }
                }
            }

            folder.CountChanged += OnCountChanged;
            try
            {
                if ((client.Capabilities & ImapCapabilities.Idle) != 0)
                {
                    // IDLE ends when done is cancelled: by new mail, by the renewal timeout, or
                    // through CancelIdle.
                    await client.IdleAsync(done.Token);
                }
                else
                {
                    // Without IDLE, a NOOP every PollInterval lets the server report new messages,
                    // which raise CountChanged. Cancellation during the delay ends the loop.
                    while (!done.IsCancellationRequested)
                    {
                        try { await Task.Delay(PollInterval, done.Token); }
                        catch (OperationCanceledException) { break; }
                        await client.NoOpAsync();
                    }
                }
            }
            finally
            {
                // Unsubscribed, so later count changes on this folder don't touch a disposed
                // source.
                folder.CountChanged -= OnCountChanged;
                lock (_idleGate)
                {
                    // Cleared only when the field still holds this call's source.
                    if (ReferenceEquals(_idleDone, done)) _idleDone = null;
                }
            }
        }, CancellationToken.None);
    }

    /// <summary>Ends the IDLE that is running and keeps it off until <see cref="ResumeIdleAsync"/>.</summary>
    public async Task StopIdleAsync()
    {
        lock (_idleGate)
        {
            // Paused first, so a listener about to start IDLE sees the flag at its second check
            // and returns.
            _idlePaused = true;
        }
        CancelIdle();
        // Wait for the listener to leave IDLE, so the caller knows the connection is quiet.
        await _idle.Gate.WaitAsync();
        // Released at once; taking the gate was only a way to wait for the running operation to
        // finish.
        _idle.Gate.Release();
    }

    public Task ResumeIdleAsync(string folderName = "Inbox")
    {
        lock (_idleGate)
        {
            // Unpauses and wakes a quiet waiter. The folder watched is the one the next
            // WaitForNewEmailsAsync call is given.
            _idlePaused = false;
        }
        Signal();
        return Task.CompletedTask;
    }

    private void CancelIdle()
    {
        lock (_idleGate)
        {
            // A source already disposed by its using block is ignored.
            try { _idleDone?.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    private void Signal()
    {
        lock (_idleGate)
        {
            // A fresh task is installed before the old one completes, so a waiter woken now that
            // loops back waits on the new one.
            var previous = _resumed;
            _resumed = NewSignal();
            previous.TrySetResult();
        }
    }

    /// <summary>
    /// Continuations run asynchronously, so a waiter resumed by TrySetResult does not run inside
    /// _idleGate.
    /// </summary>
    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    // ───────────────────────────── shutdown ─────────────────────────────

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // Set first so new RunAsync calls and quiet waits stop. Then the IDLE is cancelled and
        // waiters woken, so the IDLE gate can be taken.
        _disposed = true;
        CancelIdle();
        Signal();
        foreach (var connection in new[] { _interactive, _sync, _idle })
        {
            // Waits for each connection's running operation to finish before closing its client,
            // one connection after another.
            await connection.Gate.WaitAsync();
            try
            {
                var client = connection.Client;
                connection.Client = null;
                if (client == null) continue;
                try
                {
                    // A LOGOUT is tried only on a connected client. Any failure is ignored and the
                    // client is disposed anyway.
                    if (client.IsConnected) await client.DisconnectAsync(true);
                }
                catch
                {
                    // Closing anyway.
                }
                client.Dispose();
            }
            finally
            {
                connection.Gate.Release();
            }
        }
        GC.SuppressFinalize(this);
    }
}
