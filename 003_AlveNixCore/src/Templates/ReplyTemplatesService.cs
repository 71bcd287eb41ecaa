using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlveNix.Core.AppData;
using AlveNix.Core.Auth;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Services;

namespace AlveNix.Core.Templates;

/// <summary>
/// Reply templates, downloaded from TelnoTor rather than stored in the mailbox.
///
/// Remote is the source of truth, the last good list is kept in memory and on disk, and a failed
/// read changes nothing - a cold start offline still shows the templates.
/// Company templates are provisioned by an admin (read-only here); personal ones are the user's own.
/// </summary>
public class ReplyTemplatesService
{
    /// <summary>How often to re-read the list from TelnoTor. Long, not a busy poll.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Web defaults make property names case-insensitive and camelCase, matching the portal's JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // The full, unfiltered list - company templates first, then personal, each by name. The search box
    // filters this without re-fetching, so every keystroke is a local operation.
    public IReadOnlyList<ReplyTemplate> Templates { get; private set; }

    // The signed-in account as the portal sees it — the writer, for {MyName} / {MyFirstName}.
    public string? MyName { get; private set; }

    public string? Company { get; private set; }

    public event Action? Changed;

    private readonly HttpClient _http;
    private readonly ILoggerService _logger;
    private readonly Func<string?> _baseUrl;
    private readonly string _cachePath;
    private Timer? _timer;

    private ReplyTemplatesService(ILoggerService logger, HttpClient http, Func<string?> baseUrl, string cachePath)
    {
        _logger = logger;
        _http = http;
        _baseUrl = baseUrl;
        _cachePath = cachePath;
        // Start from what we last knew so the UI is not empty until the first request returns.
        Templates = LoadCache();
    }

    public ReplyTemplatesService(ILoggerService logger, IAccessTokenProvider? tokenProvider = null)
        : this(logger,
               tokenProvider is null ? new HttpClient() : new HttpClient(new BearerTokenHandler(tokenProvider)),
               () => ApiEndpoints.PortalApiUrl,
               DefaultCachePath())
    {
    }

    public static ReplyTemplatesService ForTests(
        ILoggerService logger, HttpMessageHandler handler, string baseUrl, string cachePath) =>
        new(logger, new HttpClient(handler), () => baseUrl, cachePath);

    /// <summary>
    /// The base URL is read on every call, so a changed account or server is used without
    /// rebuilding the service; null or empty means no request is made.
    /// </summary>
    private string? Route => string.IsNullOrEmpty(_baseUrl()) ? null : $"{_baseUrl()!.TrimEnd('/')}/portal/api/v1/me/reply-templates";

    public void Start()
    {
        // ??= keeps Start idempotent; ticks while the app is in the background are skipped, not
        // queued.
        _timer ??= new Timer(
            _ => { if (!AppActivity.IsInBackground) { _ = RefreshAsync(CancellationToken.None); } },
            null, TimeSpan.FromSeconds(7), RefreshInterval);
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var route = Route;
        if (route is null)
        {
            return;
        }

        try
        {
            using var resp = await _http.GetAsync(route, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return; // keep the last good list
            }

            // Any parse or shape failure goes to the catch below and leaves Templates and the
            // cache untouched.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));

            var merged = new List<ReplyTemplate>();
            foreach (var key in new[] { "company", "personal" })
            {
                if (doc.RootElement.TryGetProperty(key, out var group))
                {
                    // A missing group adds nothing, so a response with only one of the two groups
                    // still succeeds.
                    merged.AddRange(JsonSerializer.Deserialize<List<ReplyTemplate>>(group.GetRawText(), Json) ?? []);
                }
            }

            Templates = merged
                .OrderBy(t => t.IsCompany ? 0 : 1)
                .ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Without a "me" object, the previous MyName and Company are kept rather than cleared.
            if (doc.RootElement.TryGetProperty("me", out var me) && me.ValueKind == JsonValueKind.Object)
            {
                MyName = me.TryGetProperty("name", out var n) ? n.GetString() : null;
                Company = me.TryGetProperty("company", out var c) ? c.GetString() : null;
            }

            SaveCache();
            Changed?.Invoke();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation is rethrown; other cancellations, such as HttpClient timeouts,
            // are logged like any failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[Templates] refresh failed (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>Save a personal template. An empty id for a new one. Returns null on success, else a message.</summary>
    public async Task<string?> SavePersonalAsync(ReplyTemplate t, CancellationToken ct = default)
    {
        var route = Route;
        if (route is null)
        {
            return "TelnoTor isn't reachable right now.";
        }

        try
        {
            var body = new { name = t.Name, subject = t.Subject, body = t.Body };
            // Guid.Empty means not yet created on the server: POST creates it, PUT updates the
            // given id.
            using var resp = t.Id == Guid.Empty
                ? await _http.PostAsJsonAsync(route, body, Json, ct)
                : await _http.PutAsJsonAsync($"{route}/{t.Id}", body, Json, ct);

            if (!resp.IsSuccessStatusCode)
            {
                return await ErrorOf(resp, ct);
            }

            // Reloads the list so the server's copy, with its assigned id, replaces any local
            // guess.
            await RefreshAsync(ct);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning("[Templates] save failed (" + ex.GetType().Name + ")");
            return "Couldn't reach TelnoTor, so the template was not saved. Try again when you're online.";
        }
    }

    public async Task<string?> DeletePersonalAsync(Guid id, CancellationToken ct = default)
    {
        var route = Route;
        if (route is null)
        {
            return "TelnoTor isn't reachable right now.";
        }

        try
        {
            using var resp = await _http.DeleteAsync($"{route}/{id}", ct);
            // 404 on delete counts as success: the template is already gone.
            if (!resp.IsSuccessStatusCode && resp.StatusCode != HttpStatusCode.NotFound)
            {
                return await ErrorOf(resp, ct);
            }

            await RefreshAsync(ct);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning("[Templates] delete failed (" + ex.GetType().Name + ")");
            return "Couldn't reach TelnoTor, so the template was not removed.";
        }
    }

    private static async Task<string> ErrorOf(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            // Prefer the server's own "error" text; a body that is not JSON falls back to the
            // generic messages.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (doc.RootElement.TryGetProperty("error", out var e))
            {
                var s = e.GetString();
                if (!string.IsNullOrEmpty(s))
                {
                    return s;
                }
            }
        }
        catch (JsonException)
        {
        }

        return resp.StatusCode == HttpStatusCode.NotFound
            ? "TelnoTor can't keep templates yet."
            : "TelnoTor couldn't save the template. Try again in a minute.";
    }

    private static string DefaultCachePath()
    {
        // On Windows the same roaming folder the rest of the app uses; elsewhere the local
        // application data folder itself.
        var appData = OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

        if (string.IsNullOrEmpty(appData))
        {
            appData = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        // Only the Windows roaming folder gets the app's subfolder; elsewhere the file sits
        // directly in the data folder.
        appData = OperatingSystem.IsWindows() ? Path.Combine(appData, AppBranding.RoamingFolderName) : appData;

        Directory.CreateDirectory(appData);
        return Path.Combine(appData, "reply-templates.json");
    }

    private List<ReplyTemplate> LoadCache()
    {
        try
        {
            // A missing, unreadable or corrupt cache starts empty rather than failing
            // construction.
            return File.Exists(_cachePath)
                ? JsonSerializer.Deserialize<List<ReplyTemplate>>(File.ReadAllText(_cachePath), Json) ?? []
                : [];
        }
        catch
        {
            return [];
        }
    }

    private void SaveCache()
    {
        try
        {
            File.WriteAllText(_cachePath, JsonSerializer.Serialize(Templates, Json));
        }
        catch
        {
            // A missing cache costs one request on next start, nothing more.
        }
    }
}
