using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;
using Telnotor.Identity.Client;

namespace AlveNix.Core.Services
{
    /// <summary>
    /// The signed-in user's shared mailboxes.
    ///
    /// The Portal is the source of truth. Every <see cref="RefreshInterval"/>,
    /// while the app is in the foreground, this service asks the Portal for the
    /// current set and makes the accounts match. Newly granted shared mailboxes
    /// are added, changed ones are updated and revoked ones are removed.
    /// </summary>
    public class SharedMailboxService
    {
        /// <summary>How often the account list is reconciled while the app runs.</summary>
        public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(15);

        private readonly HttpClient _http;
        private readonly IdentitySession _identity;
        private readonly AccountManagerService _accounts;
        private readonly ILoggerService _logger;
        private readonly Func<string> _baseUrl;

        private readonly SemaphoreSlim _gate = new(1, 1);
        private Timer _timer;

        private SharedMailboxService(
            IdentitySession identity,
            AccountManagerService accounts,
            ILoggerService logger,
            HttpClient http,
            Func<string> baseUrl)
        {
            _identity = identity;
            _accounts = accounts;
            _logger = logger;
            _http = http;
            _baseUrl = baseUrl;
        }

        public SharedMailboxService(
            IdentitySession identity,
            AccountManagerService accounts,
            ILoggerService logger,
            AlveNix.Core.Auth.IAccessTokenProvider? tokenProvider = null)
            : this(identity, accounts, logger,
                   tokenProvider is null ? new HttpClient() : new HttpClient(new AlveNix.Core.Auth.BearerTokenHandler(tokenProvider)),
                   () => AlveNix.Core.AppData.ApiEndpoints.PortalApiUrl)
        {
        }

        /// <summary>For tests: supply the message handler and the base URL.</summary>
        public static SharedMailboxService ForTests(
            IdentitySession identity,
            AccountManagerService accounts,
            ILoggerService logger,
            HttpMessageHandler handler,
            string baseUrl)
            => new(identity, accounts, logger, new HttpClient(handler), () => baseUrl);

        private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

        /// <summary>Starts the refresh loop. Idempotent.</summary>
        public void Start()
        {
            // A second call keeps the first timer, so there is never more than one loop.
            if (_timer is not null)
                return;

            // First run after six seconds, then every refresh interval.
            _timer = new Timer(_ =>
            {
                // Ticks while the app is in the background are skipped, not deferred; the next one
                // comes a full interval later. The refresh is not awaited, and RefreshAsync logs
                // its own failures.
                if (!AppActivity.IsInBackground)
                    _ = RefreshAsync();
            }, null, TimeSpan.FromSeconds(6), RefreshInterval);
        }

        /// <summary>
        /// The Portal's shared-mailbox endpoint, or <c>null</c> when there is no
        /// sign-in or no base URL.
        /// </summary>
        private string Root()
        {
            var url = (_baseUrl() ?? "").TrimEnd('/');
            return _identity.IsSignedIn && !string.IsNullOrEmpty(url)
                ? url + "/portal/api/v1/me/shared-mailboxes"
                : null;
        }

        /// <summary>
        /// One reconciliation. Returns the number of mailboxes added, updated or
        /// removed; 0 when a refresh is already under way; -1 when there is no
        /// sign-in or base URL, or the Portal could not be asked.
        /// </summary>
        public async Task<int> RefreshAsync(CancellationToken ct = default)
        {
            var root = Root();
            if (root is null)
                return -1;
            // The saved accounts are read first; a mailbox added to an unread list would be saved over them.
            if (!_accounts.IsLoaded)
                await _accounts.LoadAccountsAsync();
            if (!_accounts.IsLoaded)
                return -1;

            // A zero timeout means a tick that overlaps a running refresh returns 0 at once
            // instead of queueing behind it.
            if (!await _gate.WaitAsync(0, ct))
                return 0;

            try
            {
                // The cursor: every shared mailbox the client already holds, as
                // id:credentialsVersion.
                var held = _accounts.Accounts.Where(a => a.IsSharedMailbox)
                    .Select(a => $"{a.SharedMailboxId}:{a.SharedMailboxVersion}");
                // An empty cursor sends no query at all, so a client holding no shared mailboxes
                // asks for the full set. Two held mailboxes give "a1:3,b2:1", escaped before it
                // goes into the query.
                var cursor = string.Join(",", held);

                using var resp = await _http.GetAsync(
                    root + (cursor.Length > 0 ? "?have=" + Uri.EscapeDataString(cursor) : ""), ct);

                if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return -1; // shares not configured on this Portal

                if (!resp.IsSuccessStatusCode)
                    return -1;

                var json = await resp.Content.ReadAsStringAsync(ct);
                // A JSON null body gives an empty list, which counts as "nothing granted" in
                // ApplyAsync.
                var list = JsonSerializer.Deserialize<List<Entry>>(json, Json)
                           ?? new List<Entry>();

                return await ApplyAsync(list);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The next refresh of the loop asks again. One line for the log,
                // only the exception type.
                _logger.LogWarning("[SharedMailbox] refresh failed (" + ex.GetType().Name + "); nothing changed");
                return -1;
            }
            finally
            {
                // Reached only after the gate was taken, since the early returns above sit outside
                // this try.
                _gate.Release();
            }
        }

        /// <summary>
        /// Makes the account list match a Portal answer. Public so the
        /// reconciliation is testable without a network. Returns what changed.
        /// </summary>
        public async Task<int> ApplyAsync(IReadOnlyList<Entry> list)
        {
            int changes = 0;

            // Granted or renewed.
            //
            // Matched by id first, and only then by address.
            foreach (var entry in list)
            {
                // Id wins over address, so a renamed mailbox keeps its account; the address
                // fallback adopts an account that has the same address, and the block below then
                // stamps it with the Portal's id and version.
                var existing = _accounts.Accounts.FirstOrDefault(a => a.SharedMailboxId == entry.Id)
                               ?? _accounts.Accounts.FirstOrDefault(a =>
                                   string.Equals(a.EmailAddress, entry.Address, StringComparison.OrdinalIgnoreCase));

                if (existing is null)
                {
                    // An unknown entry without a password is skipped, not counted, and is looked
                    // at again on the next refresh.
                    if (string.IsNullOrEmpty(entry.Password))
                        continue; // nothing to sign in with — cannot be a mailbox yet

                    var account = new EmailAccount
                    {
                        EmailAddress = entry.Address,
                        Password = entry.Password,
                        ImapServer = entry.ImapHost,
                        ImapPort = entry.ImapPort,
                        SmtpServer = entry.SmtpHost,
                        SmtpPort = entry.SmtpPort,
                        SharedMailboxId = entry.Id,
                        SharedMailboxVersion = entry.CredentialsVersion,
                        ColorHex = "#00897B"
                    };

                    // A refused add is not counted, and the entry is tried again on the next
                    // refresh.
                    if (_accounts.AddAccount(account))
                    {
                        changes++;
                        _logger.LogInformation("[SharedMailbox] added shared mailbox " + entry.Id);
                    }

                    continue;
                }

                // The Portal's id and credentials version are the answer; the
                // local marker and connection settings follow it.
                if (existing.SharedMailboxId != entry.Id ||
                    existing.SharedMailboxVersion != entry.CredentialsVersion)
                {
                    existing.SharedMailboxId = entry.Id;
                    existing.SharedMailboxVersion = entry.CredentialsVersion;
                    existing.ImapServer = entry.ImapHost;
                    existing.ImapPort = entry.ImapPort;
                    existing.SmtpServer = entry.SmtpHost;
                    existing.SmtpPort = entry.SmtpPort;

                    // The password is replaced only when the Portal sent one.
                    if (!string.IsNullOrEmpty(entry.Password))
                        existing.Password = entry.Password;

                    _accounts.UpdateAccount(existing);
                    changes++;
                    _logger.LogInformation("[SharedMailbox] updated shared mailbox " + entry.Id);
                }
            }

            // Revoked. Only shared mailboxes are this service's concern; a
            // manually added account is never touched here.
            foreach (var gone in _accounts.Accounts
                .Where(a => a.IsSharedMailbox && list.All(e => e.Id != a.SharedMailboxId))
                .ToList())
            {
                // A failed removal is not counted; the account is still held and still unmatched,
                // so the next refresh tries again.
                if (await _accounts.RemoveAccount(gone))
                {
                    changes++;
                    _logger.LogInformation("[SharedMailbox] removed shared mailbox " + gone.SharedMailboxId);
                }
            }

            return changes;
        }

        // ── "Replied by" ───────────────────────────────────────────────────

        /// <summary>
        /// After a send from a shared mailbox, tells the Portal which message the
        /// sent one answers — metadata only, no message content. Best-effort: a
        /// failure or a Portal refusal is a log line.
        /// </summary>
        public async Task ReportReplyAsync(EmailMessage sent)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sent.InReplyTo))
                    return; // only replies carry this field

                var account = _accounts.Accounts.FirstOrDefault(a => a.Id == sent.AccountId);
                // This also returns when no account has the message's account id.
                if (account is not { IsSharedMailbox: true })
                    return; // personal mail's replies stay private

                var root = Root();
                if (root is null)
                    return;

                // Only the replied-to message id is sent, trimmed of whitespace.
                var body = JsonSerializer.Serialize(new { messageId = sent.InReplyTo.Trim() });
                using var resp = await _http.PostAsync(
                    root + "/" + account.SharedMailboxId + "/replies",
                    new StringContent(body, Encoding.UTF8, "application/json"));

                if (!resp.IsSuccessStatusCode)
                    _logger.LogWarning($"[SharedMailbox] reply not recorded ({(int)resp.StatusCode})");
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[SharedMailbox] reply not recorded (" + ex.GetType().Name + ")");
            }
        }

        /// <summary>
        /// Who replied to a message of a shared mailbox, as the Portal recorded
        /// it. Null when the message has no recorded reply, the account is
        /// personal, or the fetch fails.
        /// </summary>
        public async Task<ReplyInfo> GetReplyAsync(EmailAccount account, string messageId,
            CancellationToken ct = default)
        {
            if (account is not { IsSharedMailbox: true } || string.IsNullOrWhiteSpace(messageId))
                return null;
            var root = Root();
            if (root is null)
                return null;
            try
            {
                using var resp = await _http.GetAsync(
                    $"{root}/{account.SharedMailboxId}/replies?ids={Uri.EscapeDataString(messageId.Trim())}", ct);
                if (!resp.IsSuccessStatusCode)
                    return null;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                // Only the first array element is used; an empty array falls through to null.
                foreach (var item in doc.RootElement.EnumerateArray())
                    return new ReplyInfo(
                        item.GetProperty("messageId").GetString() ?? messageId,
                        item.GetProperty("repliedBy").GetString() ?? "",
                        item.GetProperty("repliedAt").GetDateTimeOffset());
                return null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[SharedMailbox] replied-by lookup failed (" + ex.GetType().Name + ")");
                return null;
            }
        }

        /// <summary>
        /// The wording the reader shows: who, and when in local time — today by
        /// time, anything older by date.
        /// </summary>
        public static string Describe(ReplyInfo r, DateTime? nowLocal = null)
        {
            // DateTime of the local-time offset, compared as a calendar date with today's local
            // date. A reply at 09:30 today shows "09:30"; one from yesterday shows e.g. "4 Mar
            // 09:30".
            var at = r.RepliedAt.ToLocalTime().DateTime;
            // nowLocal lets tests pin "today"; only its date part is used.
            var now = (nowLocal ?? DateTime.Now).Date;
            var when = at.Date == now ? at.ToString("HH:mm") : at.ToString("d MMM HH:mm");
            return $"Replied by {r.RepliedBy}, {when}";
        }

        /// <summary>One reply record.</summary>
        public sealed record ReplyInfo(string MessageId, string RepliedBy, DateTimeOffset RepliedAt);

        /// <summary>One entry of the Portal's answer, as the JSON names it.</summary>
        public sealed class Entry
        {
            [JsonPropertyName("id")] public string Id { get; set; } = "";
            [JsonPropertyName("address")] public string Address { get; set; } = "";
            [JsonPropertyName("displayName")] public string DisplayName { get; set; }
            [JsonPropertyName("imapHost")] public string ImapHost { get; set; } = "";
            [JsonPropertyName("imapPort")] public int ImapPort { get; set; }
            [JsonPropertyName("smtpHost")] public string SmtpHost { get; set; } = "";
            [JsonPropertyName("smtpPort")] public int SmtpPort { get; set; }
            [JsonPropertyName("username")] public string Username { get; set; }
            [JsonPropertyName("credentialsVersion")] public int CredentialsVersion { get; set; }

            /// <summary>
            /// Absent when the Portal withholds the credential; otherwise the
            /// plaintext password. Never logged.
            /// </summary>
            [JsonPropertyName("password")] public string Password { get; set; }
        }
    }
}
