using AlveNix.Core.Services;

namespace AlveNix.Core.Voice;

/// <summary>
/// The one voice the app speaks with. The system voice speaks by default; when the person chose
/// Sarvam's voice for Marathi and Hindi (Settings → Voice), a reply in either language is
/// synthesised by the AI Gateway and played, and anything the gateway can't give falls back to the
/// system voice. Fixed prompts of our own are cached by the gateway client; other text is not.
/// </summary>
public sealed class CompositeTextToSpeechService : ITextToSpeechService
{
    private readonly ITextToSpeechService _system;
    private readonly GatewayTextToSpeechClient _gateway;
    private readonly IAudioPlayback _playback;
    private readonly Action<string>? _log;

    public CompositeTextToSpeechService(
        ITextToSpeechService system,
        GatewayTextToSpeechClient gateway,
        IAudioPlayback playback,
        Action<string>? log = null)
    {
        _system = system ?? throw new ArgumentNullException(nameof(system));
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _playback = playback ?? throw new ArgumentNullException(nameof(playback));
        _log = log;
    }

    public Task SpeakAsync(string text, CancellationToken ct = default) => SpeakAsync(text, VoiceLanguage.Resolve(), ct);

    public async Task SpeakAsync(string text, string languageCode, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        if (UsesGateway(languageCode))
        {
            var wav = await _gateway.SynthesizeAsync(text, VoiceLanguage.Normalize(languageCode)!,
                cacheable: VoiceStrings.IsKnownPhrase(text), ct);
            if (wav != null)
            {
                await _playback.PlayWavAsync(wav, ct);
                return;
            }
            _log?.Invoke("[TTS] gateway voice unavailable - speaking with the system voice");
        }

        await _system.SpeakAsync(text, languageCode, ct);
    }

    /// <summary>Stops both voices; only one of them is speaking at a time.</summary>
    public void Stop()
    {
        _playback.Stop();
        _system.Stop();
    }

    public bool CanSpeak(string languageCode) => UsesGateway(languageCode) || _system.CanSpeak(languageCode);

    /// <summary>Marathi or Hindi, with Sarvam's voice chosen in Settings.</summary>
    private static bool UsesGateway(string? languageCode) =>
        VoiceLanguage.Normalize(languageCode) is VoiceLanguage.Hindi or VoiceLanguage.Marathi
        && UserSettingsStore.GetVoiceUseSarvam();
}
