/*
 * Resolves a transcript by trying the local command grammar first and consulting the optional AI
 * fallback only when the grammar finds nothing. The result records whether the AI produced the
 * intent.
 */
namespace AlveNix.Core.Voice;

public static class VoiceIntentResolver
{
    public readonly record struct Resolution(VoiceIntent Intent, bool ResolvedByAi);

    public static async Task<Resolution> ResolveAsync(
        string transcript, ILlmIntentFallback? fallback, string? accountId, CancellationToken ct = default)
    {
        var grammar = VoiceCommandGrammar.Parse(transcript);
        if (grammar.Kind != VoiceIntentKind.None)
            return new Resolution(grammar, ResolvedByAi: false);

        // A missing or disabled fallback ends here with no intent, so no AI call is made.
        if (fallback is null || !fallback.IsEnabled)
            return new Resolution(VoiceIntent.None, false);

        var ai = await fallback.ResolveAsync(transcript, accountId, ct);
        // A null or None answer from the fallback also yields no intent, with ResolvedByAi false.
        if (ai is null || ai.Kind is VoiceIntentKind.None or VoiceIntentKind.OpenFolder)
            // AI can have a folder name off the list, or invent one — don't route it.
            return new Resolution(VoiceIntent.None, false);

        return new Resolution(ai, ResolvedByAi: true);
    }
}
