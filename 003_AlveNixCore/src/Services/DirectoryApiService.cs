using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlveNix.Core.Auth;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;

namespace AlveNix.Core.Services;

/// <summary>
/// The company directory: people in the user's organisation, by name or address. Each mail
/// account carries its own directory setting (<see cref="EmailAccount.UseDirectoryApi"/>,
/// <see cref="EmailAccount.DirectoryApiUrl"/>), so every call names the account it is made for.
///
/// Results come back as <see cref="Contact"/> rows so they merge with the contacts learned from
/// mail. A failed lookup throws; callers show what they have locally instead.
/// </summary>
public class DirectoryApiService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly AccountManagerService _accounts;
    private readonly ILoggerService _logger;

    public DirectoryApiService(AccountManagerService accounts, ILoggerService logger, IAccessTokenProvider? tokenProvider = null)
        : this(accounts, logger,
               tokenProvider is null ? new HttpClient() : new HttpClient(new BearerTokenHandler(tokenProvider)))
    {
    }

    /// <summary>Test seam — points the service at a canned handler.</summary>
    public static DirectoryApiService ForTests(AccountManagerService accounts, ILoggerService logger, HttpMessageHandler handler)
        => new(accounts, logger, new HttpClient(handler));

    private DirectoryApiService(AccountManagerService accounts, ILoggerService logger, HttpClient http)
    {
        _accounts = accounts;
        _logger = logger;
        _http = http;
        // A directory lookup runs while the user types; a slow one is worth nothing.
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    /// <summary>
    /// The directory base URL for the account, or null when the account has the directory
    /// switched off or has no address for it. Read on every call, so a settings change needs no
    /// restart.
    /// </summary>
    private string? BaseUrlFor(string? accountId)
    {
        var account = _accounts.Accounts.FirstOrDefault(a => a.Id == accountId);
        if (account is null || !account.UseDirectoryApi) return null;
        // The directory is served beside the calendar API, so an account with no address of its
        // own uses that one.
        var url = (string.IsNullOrWhiteSpace(account.DirectoryApiUrl) ? AppData.ApiEndpoints.CalendarApiUrl : account.DirectoryApiUrl)
            .Trim().TrimEnd('/');
        return string.IsNullOrEmpty(url) ? null : url;
    }

    // ---- paths ------------------------------------------------------------------------------------

    private static string SearchPath(string root, string query, int page, int pageSize)
        => $"{root}/api/directory/search?q={Uri.EscapeDataString(query)}&page={page}&pageSize={pageSize}";

    private static string TypeaheadPath(string root, string text, int take)
        => $"{root}/api/directory/typeahead?q={Uri.EscapeDataString(text)}&take={take}";

    /// <summary>Whether the account has a directory to ask.</summary>
    public bool IsAvailable(string? accountId) => BaseUrlFor(accountId) is not null;

    /// <summary>
    /// One page of people whose name or address matches <paramref name="query"/>. Empty when the
    /// account has no directory or the query is blank.
    /// </summary>
    public async Task<List<Contact>> SearchAsync(
        string query, int page, int pageSize, string? accountId, CancellationToken ct = default)
    {
        var root = BaseUrlFor(accountId);
        var q = (query ?? string.Empty).Trim();
        if (root is null || q.Length == 0) return new List<Contact>();

        using var resp = await _http.GetAsync(SearchPath(root, q, Math.Max(1, page), Math.Clamp(pageSize, 1, 100)), ct);
        if (!resp.IsSuccessStatusCode)
        {
            _logger.LogWarning($"[Directory] search HTTP {(int)resp.StatusCode}");
            resp.EnsureSuccessStatusCode();
        }
        var result = await resp.Content.ReadFromJsonAsync<SearchPage>(Json, ct);
        return ToContacts(result?.Items, accountId);
    }

    /// <summary>The first <paramref name="take"/> matches — the first page of <see cref="SearchAsync(string,int,int,string?,CancellationToken)"/>.</summary>
    public Task<List<Contact>> SearchAsync(string query, int take, string? accountId, CancellationToken ct = default)
        => SearchAsync(query, 1, take, accountId, ct);

    /// <summary>
    /// Quick completion of a partly typed name or address. Near-matches are included, so a caller
    /// wanting one exact person compares the addresses itself.
    /// </summary>
    public async Task<List<Contact>> TypeaheadAsync(string text, string? accountId, CancellationToken ct = default)
    {
        var root = BaseUrlFor(accountId);
        var q = (text ?? string.Empty).Trim();
        if (root is null || q.Length == 0) return new List<Contact>();

        using var resp = await _http.GetAsync(TypeaheadPath(root, q, 10), ct);
        if (!resp.IsSuccessStatusCode)
        {
            _logger.LogWarning($"[Directory] typeahead HTTP {(int)resp.StatusCode}");
            resp.EnsureSuccessStatusCode();
        }
        var people = await resp.Content.ReadFromJsonAsync<List<Person>>(Json, ct);
        return ToContacts(people, accountId);
    }

    /// <summary>
    /// People without an address are dropped; addresses are stored lower-case, as contacts are.
    /// </summary>
    private static List<Contact> ToContacts(IEnumerable<Person>? people, string? accountId) =>
        (people ?? Enumerable.Empty<Person>())
            .Where(p => !string.IsNullOrWhiteSpace(p.Email))
            .Select(p => new Contact
            {
                EmailAddress = p.Email!.Trim().ToLowerInvariant(),
                Name = p.DisplayName?.Trim() ?? string.Empty,
                AccountId = accountId ?? string.Empty,
            })
            .ToList();

    /// <summary>One person as the directory sends them.</summary>
    private sealed class Person
    {
        [JsonPropertyName("email")] public string? Email { get; set; }
        [JsonPropertyName("displayName")] public string? DisplayName { get; set; }
    }

    private sealed class SearchPage
    {
        [JsonPropertyName("items")] public List<Person> Items { get; set; } = new();
    }
}
