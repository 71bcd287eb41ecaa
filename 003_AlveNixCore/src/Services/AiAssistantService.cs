using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using AlveNix.Core.Auth;
using AlveNix.Core.enums;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;

namespace AlveNix.Core.Services;

/// <summary>
/// Every language-model call the app makes: voice-command fallback, the morning briefing's
/// narrative, filing recommendations, and help with reading and writing mail.
///
/// A call goes through the account's AI gateway (<see cref="EmailAccount.UseAiGateway"/>,
/// <see cref="EmailAccount.RnAiGatewayUrl"/>, the user's own access token), or, with the gateway
/// switched off, straight to the provider the account names (<see cref="EmailAccount.AiProvider"/>,
/// <see cref="EmailAccount.AiEndpoint"/>, <see cref="EmailAccount.AiModel"/>, its key).
///
/// Nothing leaves the device unless <see cref="IdentitySession.IsAiEnabled"/>: AI is part of a
/// registered, active, full-access plan. Every call returns an <see cref="AiResult{T}"/> and never
/// throws; a caller's cancellation (or timeout) comes back as <see cref="AiResult{T}.Cancel"/>.
/// </summary>
public class AiAssistantService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Mail text put into a prompt is capped; the start of a mail carries what matters.</summary>
    public const int MaxMailChars = 6000;

    /// <summary>A suggested reply or draft, with a short label for its card ("Accept", "Ask for details").</summary>
    public sealed record ReplyDraft(string Label, string Text);

    private readonly HttpClient _gateway;
    private readonly HttpClient _direct;
    private readonly AccountManagerService _accounts;
    private readonly IdentitySession _identity;
    private readonly ILoggerService _logger;

    public AiAssistantService(AccountManagerService accounts, IdentitySession identity, ILoggerService logger,
                              IAccessTokenProvider? tokenProvider = null)
        : this(accounts, identity, logger,
               tokenProvider is null ? new HttpClient() : new HttpClient(new BearerTokenHandler(tokenProvider)),
               new HttpClient())
    {
    }

    /// <summary>Test seam — both the gateway and the direct providers go to the canned handler.</summary>
    public static AiAssistantService ForTests(AccountManagerService accounts, IdentitySession identity,
                                              ILoggerService logger, HttpMessageHandler handler)
        => new(accounts, identity, logger, new HttpClient(handler), new HttpClient(handler));

    private AiAssistantService(AccountManagerService accounts, IdentitySession identity, ILoggerService logger,
                               HttpClient gateway, HttpClient direct)
    {
        _accounts = accounts;
        _identity = identity;
        _logger = logger;
        // The gateway carries the user's Telnotor token; a provider called directly gets only its
        // own key, so the two never share a client.
        _gateway = gateway;
        _direct = direct;
        // Callers set their own, shorter budgets; this only stops a call nobody bounded.
        _gateway.Timeout = TimeSpan.FromSeconds(90);
        _direct.Timeout = TimeSpan.FromSeconds(90);
    }

    // ---- where a call goes --------------------------------------------------------------------------

    /// <summary>The gateway route of one task: <c>POST {gateway}/api/ai/{task}</c>.</summary>
    private static string GatewayPath(string root, string task) => $"{root}/api/ai/{task}";

    /// <summary>The task names the gateway knows, one per kind of call.</summary>
    private static class Tasks
    {
        public const string VoiceIntent = "voice-intent";
        public const string Briefing = "briefing";
        public const string Filing = "filing";
        public const string Summarize = "summarize";
        public const string Actions = "actions";
        public const string ReplyDrafts = "reply-drafts";
        public const string Categorize = "categorize";
        public const string Deadline = "deadline";
        public const string ActionItems = "action-items";
        public const string Refine = "refine";
        public const string ComposeDrafts = "compose-drafts";
    }

    /// <summary>
    /// The account a call is made for: the one named, else the default, else the first. Null with no
    /// accounts at all.
    /// </summary>
    private EmailAccount? AccountFor(string? accountId) =>
        _accounts.Accounts.FirstOrDefault(a => a.Id == accountId)
        ?? _accounts.GetDefaultAccount()
        ?? _accounts.Accounts.FirstOrDefault();

    private static string? GatewayOf(EmailAccount account)
    {
        var url = account.RnAiGatewayUrl?.Trim().TrimEnd('/');
        return string.IsNullOrEmpty(url) ? null : url;
    }

    /// <summary>
    /// Whether an AI call for this account can be made at all: the plan allows it and the account
    /// has a gateway, or a provider of its own.
    /// </summary>
    public bool IsAvailable(string? accountId)
    {
        if (!_identity.IsAiEnabled) return false;
        var account = AccountFor(accountId);
        if (account is null) return false;
        return account.UseAiGateway
            ? GatewayOf(account) is not null
            : account.AiProvider == AiProviderType.Ollama || !string.IsNullOrEmpty(account.AiApiKey);
    }

    /// <summary>
    /// Sends one prompt and returns the model's text. The single path every public call takes.
    /// </summary>
    private async Task<AiResult<string>> CompleteAsync(
        string task, string prompt, string? accountId, string? languageCode, CancellationToken ct)
    {
        // The plan check comes first, so nothing is sent for a read-only or unregistered user.
        if (!_identity.IsAiEnabled)
            return AiResult<string>.Fail("AI features need a TelnoTor plan with full access.");

        var account = AccountFor(accountId);
        if (account is null)
            return AiResult<string>.Fail("Add a mail account to use the AI features.");

        try
        {
            var text = account.UseAiGateway
                ? await ViaGatewayAsync(account, task, prompt, languageCode, ct)
                : await ViaProviderAsync(account, prompt, ct);
            return string.IsNullOrWhiteSpace(text)
                ? AiResult<string>.Fail("The AI gave an empty answer.")
                : AiResult<string>.Ok(text.Trim());
        }
        catch (OperationCanceledException)
        {
            // A caller's cancellation and a client timeout both end here: the caller reports
            // either as "no answer in time".
            return AiResult<string>.Cancel();
        }
        catch (AiRefusedException ex)
        {
            _logger.LogWarning($"[AI] {task} refused: {ex.Message}");
            return AiResult<string>.Fail(ex.Message);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged: prompts carry mail text.
            _logger.LogWarning($"[AI] {task} failed ({ex.GetType().Name})");
            return AiResult<string>.Fail("The AI service could not be reached. Try again in a minute.");
        }
    }

    private async Task<string?> ViaGatewayAsync(
        EmailAccount account, string task, string prompt, string? languageCode, CancellationToken ct)
    {
        var root = GatewayOf(account)
                   ?? throw new AiRefusedException("The AI gateway address is not configured.");

        using var resp = await _gateway.PostAsJsonAsync(GatewayPath(root, task), new
        {
            prompt,
            language = string.IsNullOrWhiteSpace(languageCode) ? null : languageCode,
            clientRequestId = Guid.NewGuid().ToString("N"),
        }, Json, ct);

        var body = await resp.Content.ReadAsStringAsync(ct);
        if (resp.StatusCode == HttpStatusCode.Forbidden)
            throw new AiRefusedException(ReadString(body, "message") ?? ReadString(body, "error")
                                         ?? "AI is not enabled for your plan.");
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new AiRefusedException("You are signed out of TelnoTor. Sign in again and retry.");
        if (!resp.IsSuccessStatusCode)
            throw new AiRefusedException($"The AI gateway is unavailable ({(int)resp.StatusCode}). Try again in a minute.");

        return ReadString(body, "text");
    }

    /// <summary>
    /// Calls the account's own provider. Defaults fill in a blank endpoint or model; a key is
    /// required except for a local Ollama.
    /// </summary>
    private async Task<string?> ViaProviderAsync(EmailAccount account, string prompt, CancellationToken ct)
    {
        var endpoint = account.AiEndpoint?.Trim().TrimEnd('/');
        var model = account.AiModel?.Trim();
        var key = account.AiApiKey;
        if (account.AiProvider != AiProviderType.Ollama && string.IsNullOrEmpty(key))
            throw new AiRefusedException("No API key is saved for the AI provider of this account.");

        using var request = account.AiProvider switch
        {
            AiProviderType.Gemini => Post(
                $"{Or(endpoint, "https://generativelanguage.googleapis.com/v1beta")}/models/{Or(model, "gemini-2.0-flash")}:generateContent",
                new { contents = new[] { new { role = "user", parts = new[] { new { text = prompt } } } } },
                r => r.Headers.Add("x-goog-api-key", key)),
            AiProviderType.Ollama => Post(
                $"{Or(endpoint, "http://localhost:11434")}/api/chat",
                new { model = Or(model, "llama3.1"), stream = false, messages = new[] { new { role = "user", content = prompt } } },
                _ => { }),
            AiProviderType.Sarvam => Post(
                $"{Or(endpoint, "https://api.sarvam.ai/v1")}/chat/completions",
                new { model = Or(model, "sarvam-m"), messages = new[] { new { role = "user", content = prompt } } },
                r => r.Headers.Add("api-subscription-key", key)),
            _ => Post(
                $"{Or(endpoint, "https://api.openai.com/v1")}/chat/completions",
                new { model = Or(model, "gpt-4o-mini"), messages = new[] { new { role = "user", content = prompt } } },
                r => r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key)),
        };

        using var resp = await _direct.SendAsync(request, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new AiRefusedException($"{account.AiProvider} refused the API key of this account.");
        if (!resp.IsSuccessStatusCode)
            throw new AiRefusedException($"{account.AiProvider} is unavailable ({(int)resp.StatusCode}).");

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        return account.AiProvider switch
        {
            // candidates[0].content.parts[*].text
            AiProviderType.Gemini => root.TryGetProperty("candidates", out var c) && c.GetArrayLength() > 0 &&
                                     c[0].TryGetProperty("content", out var content) &&
                                     content.TryGetProperty("parts", out var parts)
                ? string.Concat(parts.EnumerateArray().Select(p => p.TryGetProperty("text", out var t) ? t.GetString() : null))
                : null,
            // message.content
            AiProviderType.Ollama => root.TryGetProperty("message", out var m) && m.TryGetProperty("content", out var mc)
                ? mc.GetString()
                : null,
            // choices[0].message.content (OpenAI and Sarvam share the chat-completions shape)
            _ => root.TryGetProperty("choices", out var ch) && ch.GetArrayLength() > 0 &&
                 ch[0].TryGetProperty("message", out var msg) && msg.TryGetProperty("content", out var cc)
                ? cc.GetString()
                : null,
        };

        static string Or(string? value, string fallback) => string.IsNullOrEmpty(value) ? fallback : value;

        static HttpRequestMessage Post(string url, object payload, Action<HttpRequestMessage> auth)
        {
            var r = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(payload, options: Json) };
            auth(r);
            return r;
        }
    }

    private static string? ReadString(string body, string property)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A refusal whose message is fit to show the user as it is.</summary>
    private sealed class AiRefusedException(string message) : Exception(message);

    // ---- prompts the caller has built ---------------------------------------------------------------

    /// <summary>
    /// Classifies one spoken command. The prompt (with the transcript fenced) comes from
    /// <see cref="Voice.LlmIntentFallback"/>; the answer is its strict JSON.
    /// </summary>
    public Task<AiResult<string>> ClassifyVoiceCommandAsync(string prompt, string? accountId, CancellationToken ct = default)
        => CompleteAsync(Tasks.VoiceIntent, prompt, accountId, null, ct);

    /// <summary>
    /// Writes the morning briefing's short narrative from the facts in <paramref name="prompt"/>, in
    /// <paramref name="languageCode"/> when one is given.
    /// </summary>
    public Task<AiResult<string>> GenerateBriefingNarrativeAsync(
        string prompt, string? accountId, string? languageCode = null, CancellationToken ct = default)
        => CompleteAsync(Tasks.Briefing, prompt, accountId, languageCode, ct);

    /// <summary>
    /// Picks where an email is filed. The prompt, with the candidates and the fenced email, comes
    /// from <see cref="Records.RecommendationEngine"/>; the answer is its JSON.
    /// </summary>
    public Task<AiResult<string>> RecommendFilingAsync(string prompt, string? accountId, CancellationToken ct = default)
        => CompleteAsync(Tasks.Filing, prompt, accountId, null, ct);

    // ---- reading mail -------------------------------------------------------------------------------

    /// <summary>Two or three sentences saying what the email is about and what it asks of the reader.</summary>
    public Task<AiResult<string>> SummarizeEmailAsync(EmailMessage email, string? languageCode = null, CancellationToken ct = default)
        => CompleteAsync(Tasks.Summarize,
            "Summarise this email in at most three short sentences: what it is about and what, if anything, it asks of the reader. " +
            "Plain text only." + LanguageLine(languageCode) + "\n" + PromptFence.Rule + "\n" + Fenced(email),
            email.AccountId, languageCode, ct);

    /// <summary>
    /// Up to four short things the reader could do next ("Reply", "Add to calendar", "Pay invoice").
    /// </summary>
    public async Task<AiResult<List<string>>> SuggestActionsAsync(EmailMessage email, CancellationToken ct = default)
    {
        var result = await CompleteAsync(Tasks.Actions,
            "List up to four short next actions (two to four words each) the reader of this email could take. " +
            "Answer with a JSON array of strings only, e.g. [\"Reply\",\"Add to calendar\"].\n" +
            PromptFence.Rule + "\n" + Fenced(email),
            email.AccountId, null, ct);
        return Map(result, text => ParseJson<List<string>>(text)?
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct().Take(4).ToList());
    }

    /// <summary>
    /// Up to three short replies to the email, each with a label for its card (the smart replies).
    /// </summary>
    public async Task<AiResult<List<ReplyDraft>>> GenerateReplyDraftsAsync(
        EmailMessage email, string? languageCode = null, CancellationToken ct = default)
    {
        var result = await CompleteAsync(Tasks.ReplyDrafts,
            "Write three different short replies the reader could send to this email (for example agree, ask a question, decline politely). " +
            "Answer with a JSON array only: [{\"label\":\"two or three words\",\"text\":\"the reply body\"}]. " +
            "No greeting line with a name you don't know, no signature." + LanguageLine(languageCode) + "\n" +
            PromptFence.Rule + "\n" + Fenced(email),
            email.AccountId, languageCode, ct);
        return Map(result, ParseDrafts);
    }

    /// <summary>
    /// One category for the email. With <paramref name="categories"/> the answer is one of them (or
    /// "Uncategorized"); without, a short name of the model's choosing.
    /// </summary>
    public async Task<AiResult<string>> CategorizeEmailAsync(
        EmailMessage email, IReadOnlyList<string>? categories = null, CancellationToken ct = default)
    {
        var choice = categories is { Count: > 0 }
            ? "Choose exactly one of: " + string.Join(", ", categories) + ", or Uncategorized if none fits. "
            : "Use one or two words, e.g. Work, Finance, Travel, Newsletters, Promotions, Personal. ";
        var result = await CompleteAsync(Tasks.Categorize,
            "Give the category of this email. " + choice + "Answer with the category name only.\n" +
            PromptFence.Rule + "\n" + Fenced(email),
            email.AccountId, null, ct);
        return Map(result, text =>
        {
            var name = MlEngineApiService.CleanCategory(text.Split('\n')[0]);
            if (name.Length == 0) return null;
            // A listed name is returned in the list's own spelling.
            return categories?.FirstOrDefault(c => c.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? name;
        });
    }

    /// <summary>
    /// Whether the email sets a deadline or is a security notice, and when it is due.
    /// <paramref name="nowUtc"/> anchors relative dates ("by Friday").
    /// </summary>
    public async Task<AiResult<DeadlineReminder>> DetectDeadlineAsync(
        EmailMessage email, DateTime nowUtc, CancellationToken ct = default)
    {
        var result = await CompleteAsync(Tasks.Deadline,
            $"Today is {nowUtc:yyyy-MM-dd} (UTC). Decide whether this email (received {email.ReceivedDate:yyyy-MM-dd}) asks the reader to do something by a date, " +
            "or is a security notice (password, sign-in, account access). Answer with JSON only: " +
            "{\"hasDeadline\":bool,\"action\":\"what to do, under ten words\",\"dueDateUtc\":\"ISO-8601 or null\",\"confidence\":0..1,\"kind\":\"Action|Security|None\"}\n" +
            PromptFence.Rule + "\n" + Fenced(email),
            email.AccountId, null, ct);
        return Map(result, ParseJson<DeadlineReminder>);
    }

    /// <summary>The tasks the email gives anyone, with who and by when when it says so.</summary>
    public async Task<AiResult<List<ActionItem>>> ExtractActionItemsAsync(EmailMessage email, CancellationToken ct = default)
    {
        var result = await CompleteAsync(Tasks.ActionItems,
            "List the tasks this email asks anyone to do. Answer with a JSON array only: " +
            "[{\"task\":\"...\",\"assignee\":\"name or Unassigned\",\"dueDate\":\"date or No date specified\"}]. An empty array if there are none.\n" +
            PromptFence.Rule + "\n" + Fenced(email),
            email.AccountId, null, ct);
        return Map(result, text => ParseJson<List<ActionItem>>(text)?.Where(a => !string.IsNullOrWhiteSpace(a.Task)).ToList());
    }

    // ---- writing mail -------------------------------------------------------------------------------

    /// <summary>
    /// The user's draft with spelling, grammar and tone polished, keeping its meaning, facts and
    /// language (or <paramref name="languageCode"/> when given). Plain text in, plain text out.
    /// </summary>
    public Task<AiResult<string>> RefineDraftAsync(
        string draft, string? accountId, string? languageCode = null, CancellationToken ct = default)
        => CompleteAsync(Tasks.Refine,
            "Polish this email draft: fix spelling and grammar and make the tone clear and friendly. Keep its meaning, facts, names and length. " +
            "Answer with the improved text only, no quotes or comments." + LanguageLine(languageCode) + "\n" +
            PromptFence.Rule + "\n" + PromptFence.Wrap("DRAFT", Cap(draft)),
            accountId, languageCode, ct);

    /// <summary>
    /// Up to three complete drafts for a new message or a reply, from what the user has written so
    /// far (<paramref name="notes"/>) and, for a reply, the mail being answered
    /// (<paramref name="originalContext"/>).
    /// </summary>
    public async Task<AiResult<List<ReplyDraft>>> GenerateComposeDraftsAsync(
        string? subject, string? notes, string? originalContext, string? accountId,
        string? languageCode = null, CancellationToken ct = default)
    {
        var prompt =
            "Write three different complete email bodies the user could send (for example short, detailed, formal). " +
            "Use the user's notes as the content to convey. No signature. " +
            "Answer with a JSON array only: [{\"label\":\"two or three words\",\"text\":\"the email body\"}]." +
            LanguageLine(languageCode) + "\n" + PromptFence.Rule + "\n" +
            "Subject: " + (subject ?? string.Empty) + "\n" +
            "User's notes:\n" + PromptFence.Wrap("NOTES", Cap(notes ?? string.Empty)) +
            (string.IsNullOrWhiteSpace(originalContext)
                ? string.Empty
                : "\nThe email being answered:\n" + PromptFence.Wrap("EMAIL", Cap(originalContext)));
        var result = await CompleteAsync(Tasks.ComposeDrafts, prompt, accountId, languageCode, ct);
        return Map(result, ParseDrafts);
    }

    // ---- helpers ------------------------------------------------------------------------------------

    private static string LanguageLine(string? languageCode) =>
        string.IsNullOrWhiteSpace(languageCode) ? string.Empty : $" Write in the language with code \"{languageCode}\".";

    private static string Cap(string text) => text.Length > MaxMailChars ? text[..MaxMailChars] : text;

    /// <summary>The email's headers and plain-text body, fenced as untrusted.</summary>
    private static string Fenced(EmailMessage email)
    {
        var body = Helper.HtmlTextHelper.HtmlToPlainText(email.Body ?? string.Empty);
        if (string.IsNullOrWhiteSpace(body)) body = email.Preview ?? string.Empty;
        return PromptFence.Wrap("EMAIL",
            $"From: {email.From}\nTo: {email.To}\nSubject: {email.Subject}\nDate: {email.ReceivedDate:u}\n\n{Cap(body)}");
    }

    /// <summary>A successful text turned into <typeparamref name="T"/>; an answer that can't be read is a failure.</summary>
    private static AiResult<T> Map<T>(AiResult<string> result, Func<string, T?> parse)
    {
        if (!result.Success) return result.Cancelled ? AiResult<T>.Cancel() : AiResult<T>.Fail(result.Error);
        var value = parse(result.Value!);
        return value is null ? AiResult<T>.Fail("The AI answer could not be read.") : AiResult<T>.Ok(value);
    }

    private static List<ReplyDraft>? ParseDrafts(string text) =>
        ParseJson<List<DraftJson>>(text)?
            .Where(d => !string.IsNullOrWhiteSpace(d.Text))
            .Take(3)
            .Select((d, i) => new ReplyDraft(string.IsNullOrWhiteSpace(d.Label) ? $"Draft {i + 1}" : d.Label.Trim(), d.Text!.Trim()))
            .ToList();

    private sealed class DraftJson
    {
        public string? Label { get; set; }
        public string? Text { get; set; }
    }

    /// <summary>
    /// Models wrap JSON in ``` fences or add a sentence around it: the first fenced block is used,
    /// then the outermost brackets.
    /// </summary>
    private static T? ParseJson<T>(string raw)
    {
        var text = raw.Trim();
        var fenced = Regex.Match(text, @"```(?:json)?\s*([\s\S]*?)```", RegexOptions.IgnoreCase);
        if (fenced.Success) text = fenced.Groups[1].Value.Trim();

        var isArray = typeof(System.Collections.IEnumerable).IsAssignableFrom(typeof(T)) && typeof(T) != typeof(string);
        int open = text.IndexOf(isArray ? '[' : '{'), close = text.LastIndexOf(isArray ? ']' : '}');
        if (open < 0 || close <= open) return default;

        try
        {
            return JsonSerializer.Deserialize<T>(text[open..(close + 1)], Json);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
