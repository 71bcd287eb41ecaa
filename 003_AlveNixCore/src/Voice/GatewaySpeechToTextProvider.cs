using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlveNix.Core.Auth;
using AlveNix.Core.Services;
using AlveNix.Core.ViewModels;

namespace AlveNix.Core.Voice;

/// <summary>
/// Speech-to-text over the AI Gateway's <c>POST /api/voice/transcribe</c>, authorized with the caller's own
/// access token.
/// </summary>
/// <remarks>
/// Entitlement failures (<c>403</c>) and gateway outages both surface as a <see cref="VoiceUnavailableException"/>
/// carrying a message that can be spoken in plain words.
/// </remarks>
public sealed class GatewaySpeechToTextProvider : ISpeechToTextProvider
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly SettingsViewModel _settingsVM;
    private readonly IdentitySession _identitySession;
    private readonly HttpClient _httpClient;

    public GatewaySpeechToTextProvider(
        SettingsViewModel settingsVM,
        IdentitySession identitySession,
        IAccessTokenProvider? tokenProvider = null)
    {
        _settingsVM = settingsVM;
        _identitySession = identitySession;
        _httpClient = tokenProvider is null
            ? new HttpClient()
            : new HttpClient(new BearerTokenHandler(tokenProvider));
        // Bounded so a stuck call cannot strand the caller.
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <inheritdoc />
    public Task<SttResult> TranscribeAsync(byte[] wavClip, string languageCode, string clientRequestId, CancellationToken ct = default)
        => TranscribeAsync(wavClip, languageCode, clientRequestId, VoiceSttMode.Transcribe, ct);

    /// <summary>
    /// <paramref name="mode"/> chooses what the gateway produces from the same audio — the verbatim
    /// <see cref="VoiceSttMode.Transcribe"/> text or the English <see cref="VoiceSttMode.Translate"/> pass.
    /// Only the multipart "mode" field differs; the response shape and the entitlement/unavailable handling
    /// are identical.
    /// </summary>
    public async Task<SttResult> TranscribeAsync(
        byte[] wavClip,
        string languageCode,
        string clientRequestId,
        VoiceSttMode mode,
        CancellationToken ct = default)
    {
        // Checked before any network or form work, so an unentitled user never sends audio.
        if (!_identitySession.IsAiEnabled)
        {
            // Without a signed-in identity the request would only be refused; say so plainly instead.
            throw new VoiceUnavailableException(
                VoiceFailureReason.NotEntitled,
                "Voice commands are available only to users registered in the Telnotor Portal.");
        }

        // Trailing slashes are trimmed so the appended path never produces a double slash.
        var baseUrl = (_settingsVM.CurrentSettings?.RnAiGatewayUrl ?? string.Empty).TrimEnd('/');
        if (baseUrl.Length == 0)
        {
            throw new VoiceUnavailableException(
                VoiceFailureReason.Unavailable,
                "Voice is unavailable — the AI Gateway address is not configured.");
        }

        // The form owns the added parts; disposing it releases the audio and string contents too.
        using var form = new MultipartFormDataContent();
        var audio = new ByteArrayContent(wavClip);
        audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(audio, "audio", "command.wav");

        // An empty language part leaves the language for the gateway to detect.
        if (!string.IsNullOrWhiteSpace(languageCode))
        {
            form.Add(new StringContent(languageCode), "language");
        }

        form.Add(new StringContent(clientRequestId), "clientRequestId");

        // "translate" asks for English text from the same clip; omitted for a verbatim pass.
        if (mode == VoiceSttMode.Translate)
        {
            form.Add(new StringContent("translate"), "mode");
        }

        HttpResponseMessage response;
        try
        {
            response = await _httpClient.PostAsync(baseUrl + "/api/voice/transcribe", form, ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // An unreachable or slow gateway is reported as unavailable.
            throw new VoiceUnavailableException(
                VoiceFailureReason.Unavailable,
                "Voice is unavailable right now — please try again.");
        }

        using (response)
        {
            // The body is read before the status checks because the 403 path needs its message.
            var body = await response.Content.ReadAsStringAsync(ct);

            // Forbidden is tested before the general success check so entitlement denials keep
            // their own reason.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                // 403 is "not entitled"; the gateway's message is used when present.
                var denial = TryReadProperty(body, "message") ?? "Voice is not enabled for your plan.";
                throw new VoiceUnavailableException(VoiceFailureReason.NotEntitled, denial);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new VoiceUnavailableException(
                    VoiceFailureReason.Unavailable,
                    "Voice transcription is unavailable right now. Please try again.");
            }

            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // Missing or null fields degrade to empty text, a null language and zero duration
                // rather than failing.
                var transcript = root.TryGetProperty("transcript", out var t) ? t.GetString() ?? string.Empty : string.Empty;
                var language = root.TryGetProperty("language", out var l) ? l.GetString() : null;
                var duration = root.TryGetProperty("durationSeconds", out var d) && d.ValueKind == JsonValueKind.Number && d.TryGetDouble(out var v) ? v : 0d;
                return new SttResult(transcript, language, duration);
            }
            catch (JsonException)
            {
                // A property of the wrong type throws InvalidOperationException from GetString,
                // which this catch does not cover.
                throw new VoiceUnavailableException(
                    VoiceFailureReason.Unavailable,
                    "Voice transcription returned an unexpected answer. Please try again.");
            }
        }
    }

    /// <summary>
    /// Returns null for unparsable bodies or a missing property; a non-string value still throws.
    /// </summary>
    private static string? TryReadProperty(string body, string name)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty(name, out var value) ? value.GetString() : null;
        }
        catch (JsonException)
        {
            return null; // We only need the message for the pretty denial path.
        }
    }
}
