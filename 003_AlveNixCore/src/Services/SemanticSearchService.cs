using System.Globalization;
using System.Text;
using AlveNix.Core.Interfaces;
using AlveNix.Core.Models;

namespace AlveNix.Core.Services;

/// <summary>
/// Meaning-style matching over the messages stored on this device.
///
/// No trained embedding model ships with the app, so <see cref="UsesEmbeddings"/> is false: the
/// vectors from <see cref="GenerateEmbeddingAsync"/> are hashed word counts, stable for the same
/// text but not a measure of meaning, and search does not compare them. Search ranks messages by
/// how well they cover the query's words instead (rarer words weigh more, the subject more than
/// the sender, the sender more than the preview), so a message matching most of the words still
/// turns up when no message matches all of them.
/// </summary>
public class SemanticSearchService : ISemanticSearchService
{
    /// <summary>Length of the vectors <see cref="GenerateEmbeddingAsync"/> returns.</summary>
    public const int Dimensions = 256;

    private readonly IDataStore _dataStore;
    private readonly ILoggerService? _logger;

    public SemanticSearchService(IDataStore dataStore, ILoggerService? logger = null)
    {
        _dataStore = dataStore;
        _logger = logger;
    }

    public bool UsesEmbeddings => false;

    /// <summary>Hashed, length-normalised word counts of the text (a placeholder vector).</summary>
    public Task<float[]> GenerateEmbeddingAsync(string text)
    {
        var vector = new float[Dimensions];
        foreach (var word in Words(text))
            vector[(int)(StableHash(word) % Dimensions)] += 1f;

        var length = MathF.Sqrt(vector.Sum(v => v * v));
        if (length > 0)
            for (var i = 0; i < vector.Length; i++) vector[i] /= length;
        return Task.FromResult(vector);
    }

    public async Task<List<EmailMessage>> PerformSemanticSearchAsync(string query, string accountId, int limit = 10)
    {
        var terms = Words(query).Distinct().ToList();
        if (terms.Count == 0 || limit <= 0) return new List<EmailMessage>();

        var messages = await _dataStore.GetAllEmailsForPriorityReclassifyAsync(accountId);
        if (messages.Count == 0) return new List<EmailMessage>();

        var indexed = messages.Select(m => (Message: m,
                Subject: Words(m.Subject).ToHashSet(),
                From: Words(m.From).ToHashSet(),
                Text: Words(m.Preview).ToHashSet()))
            .ToList();

        // Inverse document frequency: a word found in every message tells nothing apart.
        var weight = terms.ToDictionary(t => t, t =>
        {
            var df = indexed.Count(d => d.Subject.Contains(t) || d.From.Contains(t) || d.Text.Contains(t));
            return df == 0 ? 0.0 : Math.Log(1.0 + (indexed.Count - df + 0.5) / (df + 0.5));
        });

        var ranked = indexed
            .Select(d => (d.Message, Score: terms.Sum(t =>
                weight[t] * ((d.Subject.Contains(t) ? 3.0 : 0.0) + (d.From.Contains(t) ? 2.0 : 0.0) + (d.Text.Contains(t) ? 1.0 : 0.0)))))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Message.ReceivedDate)
            .Take(limit)
            .Select(x => x.Message)
            .ToList();

        _logger?.LogInformation($"[Search] word-ranked search: {ranked.Count} of {messages.Count} messages.");
        return ranked;
    }

    /// <summary>Lower-case words without accents; single characters are dropped.</summary>
    private static IEnumerable<string> Words(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) yield break;
        var current = new StringBuilder();
        foreach (var ch in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(ch))
            {
                current.Append(char.ToLowerInvariant(ch));
            }
            else if (current.Length > 0)
            {
                if (current.Length > 1) yield return current.ToString();
                current.Clear();
            }
        }
        if (current.Length > 1) yield return current.ToString();
    }

    /// <summary>FNV-1a: the same word lands in the same slot on every run and machine.</summary>
    private static uint StableHash(string word)
    {
        var hash = 2166136261u;
        foreach (var ch in word)
        {
            hash ^= ch;
            hash *= 16777619u;
        }
        return hash;
    }
}
