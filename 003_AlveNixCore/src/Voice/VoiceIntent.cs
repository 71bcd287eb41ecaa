/*
 * Carries a recognised command kind plus optional target text; None means no command.
 */
namespace AlveNix.Core.Voice;

public sealed record VoiceIntent(VoiceIntentKind Kind, string? Entity = null)
{
    public static readonly VoiceIntent None = new(VoiceIntentKind.None);
}
