using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlveNix.Core.Auth;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;

namespace AlveNix.Core.Services;

/// <summary>
/// The company ML engine: a fast classifier for mail (category and importance), as opposed to
/// the language model behind <see cref="AiAssistantService"/>. Each mail account carries its own
/// setting (<see cref="EmailAccount.UseMlEngineApi"/>, <see cref="EmailAccount.MlEngineApiUrl"/>),
/// so a message is classified by the engine of the account it belongs to.
///
/// Also the one place that knows which colour each category is drawn in.
/// </summary>
public class MlEngineApiService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The body sent for classification is capped; the start of a mail carries its kind.</summary>
    public const int MaxBodyChars = 4000;

    private readonly HttpClient _http;
    private readonly AccountManagerService _accounts;
    private readonly IdentitySession _identity;
    private readonly ILoggerService _logger;

    public MlEngineApiService(AccountManagerService accounts, IdentitySession identity, ILoggerService logger,
                              IAccessTokenProvider? tokenProvider = null)
        : this(accounts, identity, logger,
               tokenProvider is null ? new HttpClient() : new HttpClient(new BearerTokenHandler(tokenProvider)))
    {
    }

    /// <summary>Test seam — points the service at a canned handler.</summary>
    public static MlEngineApiService ForTests(AccountManagerService accounts, IdentitySession identity,
                                              ILoggerService logger, HttpMessageHandler handler)
        => new(accounts, identity, logger, new HttpClient(handler));

    private MlEngineApiService(AccountManagerService accounts, IdentitySession identity, ILoggerService logger, HttpClient http)
    {
        _accounts = accounts;
        _identity = identity;
        _logger = logger;
        _http = http;
        _http.Timeout = TimeSpan.FromSeconds(20);
    }

    // ---- category colours -------------------------------------------------------------------------

    /// <summary>The grey of a message with no category (the badge is hidden for it anyway).</summary>
    public const string NoCategoryColor = "#CCCCCC";

    /// <summary>The grey of "Uncategorized" — what the engine answers when nothing fits.</summary>
    public const string UncategorizedColor = "#757575";

    /// <summary>
    /// Light fills, because the badge text is dark. Matched ignoring case.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Work"] = "#BBDEFB",
        ["Personal"] = "#C8E6C9",
        ["Finance"] = "#FFF59D",
        ["Invoices"] = "#FFE082",
        ["Meetings"] = "#C5CAE9",
        ["Travel"] = "#B3E5FC",
        ["Shopping"] = "#F8BBD0",
        ["Promotions"] = "#FFCCBC",
        ["Newsletters"] = "#D7CCC8",
        ["Social"] = "#E1BEE7",
        ["Updates"] = "#B2EBF2",
        ["Notifications"] = "#B2DFDB",
        ["Security"] = "#FFCDD2",
        ["Support"] = "#DCEDC8",
        ["Uncategorized"] = UncategorizedColor,
    };

    /// <summary>Fills for categories outside the list above, picked by a stable hash of the name.</summary>
    private static readonly string[] SparePalette =
    {
        "#FFECB3", "#D1C4E9", "#C8E6C9", "#B3E5FC", "#F0F4C3", "#FFE0B2", "#CFD8DC", "#F8BBD0",
    };

    /// <summary>
    /// The badge colour of <paramref name="category"/>. The same name always gets the same colour,
    /// in every list and on every run: known names have their own, any other name a colour from a
    /// spare palette chosen by a hash that does not change between runs.
    /// </summary>
    public static string GetCategoryColor(string? category)
    {
        var name = CleanCategory(category);
        if (name.Length == 0) return NoCategoryColor;
        if (CategoryColors.TryGetValue(name, out var hex)) return hex;

        // string.GetHashCode is randomised per process, so a fixed sum is used instead.
        uint h = 2166136261;
        foreach (var c in name.ToLowerInvariant()) h = (h ^ c) * 16777619;
        return SparePalette[h % (uint)SparePalette.Length];
    }

    /// <summary>The category name without surrounding blanks, quotes or leading symbols (an emoji, "#").</summary>
    public static string CleanCategory(string? category)
    {
        var s = (category ?? string.Empty).Trim().Trim('"', '\'', '.');
        int i = 0;
        while (i < s.Length && !char.IsLetterOrDigit(s[i])) i++;
        return s[i..].Trim();
    }

    // ---- classification ---------------------------------------------------------------------------

    private string? BaseUrlFor(string? accountId)
    {
        var account = _accounts.Accounts.FirstOrDefault(a => a.Id == accountId);
        if (account is null || !account.UseMlEngineApi) return null;
        var url = account.MlEngineApiUrl?.Trim().TrimEnd('/');
        return string.IsNullOrEmpty(url) ? null : url;
    }

    private static string CategorizePath(string root) => root + "/api/ml/categorize";
    private static string ImportancePath(string root) => root + "/api/ml/importance";

    /// <summary>
    /// Whether mail of this account can be classified: the account has an engine, and the user has
    /// the AI features of their plan (<see cref="IdentitySession.IsAiEnabled"/>).
    /// </summary>
    public bool IsAvailable(string? accountId) => _identity.IsAiEnabled && BaseUrlFor(accountId) is not null;

    /// <summary>
    /// The category of one message, e.g. "Finance" or "Uncategorized".
    /// </summary>
    public async Task<AiResult<string>> CategorizeAsync(EmailMessage email, CancellationToken ct = default)
    {
        var answer = await PostAsync<CategoryAnswer>(email, CategorizePath, ct);
        if (!answer.Success) return AiResult<string>.Fail(answer.Error);
        var name = CleanCategory(answer.Value?.Category);
        return name.Length == 0
            ? AiResult<string>.Fail("The ML engine gave no category.")
            : AiResult<string>.Ok(name);
    }

    /// <summary>
    /// Whether one message needs the reader's attention soon (the high-importance flag).
    /// </summary>
    public async Task<AiResult<bool>> PredictImportanceAsync(EmailMessage email, CancellationToken ct = default)
    {
        var answer = await PostAsync<ImportanceAnswer>(email, ImportancePath, ct);
        return answer.Success && answer.Value is not null
            ? AiResult<bool>.Ok(answer.Value.IsHighPriority)
            : AiResult<bool>.Fail(answer.Success ? "The ML engine gave no answer." : answer.Error);
    }

    private async Task<AiResult<T>> PostAsync<T>(EmailMessage email, Func<string, string> path, CancellationToken ct)
        where T : class
    {
        if (!_identity.IsAiEnabled)
            return AiResult<T>.Fail("AI features need a TelnoTor plan with full access.");
        var root = BaseUrlFor(email.AccountId);
        if (root is null)
            return AiResult<T>.Fail("The ML engine is not set up for this account.");

        var text = Helper.HtmlTextHelper.HtmlToPlainText(email.Body ?? string.Empty);
        if (string.IsNullOrWhiteSpace(text)) text = email.Preview ?? string.Empty;
        if (text.Length > MaxBodyChars) text = text[..MaxBodyChars];

        try
        {
            using var resp = await _http.PostAsJsonAsync(path(root), new
            {
                subject = email.Subject,
                from = email.From,
                to = email.To,
                body = text,
            }, Json, ct);
            if (resp.StatusCode == HttpStatusCode.Forbidden)
                return AiResult<T>.Fail("The ML engine is not part of your plan.");
            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogWarning($"[MlEngine] HTTP {(int)resp.StatusCode}");
                return AiResult<T>.Fail($"The ML engine is unavailable ({(int)resp.StatusCode}).");
            }
            var value = await resp.Content.ReadFromJsonAsync<T>(Json, ct);
            return value is null ? AiResult<T>.Fail("The ML engine gave no answer.") : AiResult<T>.Ok(value);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return AiResult<T>.Cancel();
        }
        catch (Exception ex)
        {
            // Only the type: message text stays out of the log.
            _logger.LogWarning($"[MlEngine] request failed ({ex.GetType().Name})");
            return AiResult<T>.Fail("The ML engine could not be reached.");
        }
    }

    private sealed class CategoryAnswer
    {
        [JsonPropertyName("category")] public string? Category { get; set; }
    }

    private sealed class ImportanceAnswer
    {
        [JsonPropertyName("isHighPriority")] public bool IsHighPriority { get; set; }
    }
}
