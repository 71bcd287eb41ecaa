using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlveNix.Core.Auth;
using AlveNix.Core.Services;
using AlveNix.Core.ViewModels;

namespace AlveNix.Core.Voice;

/// <summary>
/// Speaks text through the AI Gateway's TTS, authorized with the caller's own token.
/// </summary>
/// <remarks>
/// Cacheable phrases are stored on disk by hash(text + language), so a repeated phrase is read back instead
/// of synthesized again. Only a successful synthesis is cached; failure leaves the folder untouched.
///
/// Best-effort throughout: no JWT, no gateway, or a synthesis error yields NULL, which callers treat as
/// "fall back".
/// </remarks>
public sealed class GatewayTextToSpeechClient
{
    /// <summary>~20 MB of WAV before the oldest files are trimmed.</summary>
    private const long CacheCapBytes = 20L * 1024 * 1024;

    private readonly SettingsViewModel _settingsVM;
    private readonly IdentitySession _identity;
    private readonly HttpClient _http;
    private readonly string _cacheRoot;

    public GatewayTextToSpeechClient(
        SettingsViewModel settingsVM,
        IdentitySession identity,
        IAccessTokenProvider? tokenProvider = null,
        string? cacheRoot = null)
    {
        _settingsVM = settingsVM;
        _identity = identity;
        _http = tokenProvider is null ? new HttpClient() : new HttpClient(new BearerTokenHandler(tokenProvider));
        // A reply is ≤1500 chars; 20 s is generous for synthesis yet bounded.
        _http.Timeout = TimeSpan.FromSeconds(20);
        _cacheRoot = cacheRoot ?? Path.Combine(Path.GetDirectoryName(UserSettingsStore.GetBriefingStatePath())!, "tts-cache");
    }

    /// <summary>
    /// WAV audio, or <see langword="null"/> when the caller should fall back (system voice): not
    /// authenticated, not entitled, gateway unconfigured/down/slow, or any unsuccessful answer.
    /// </summary>
    public async Task<byte[]?> SynthesizeAsync(string text, string languageCode, bool cacheable, CancellationToken ct = default)
    {
        text = (text ?? string.Empty).Trim();
        // Empty and over-1500-character texts return null before any identity or network check.
        if (text.Length == 0 || text.Length > 1500)
        {
            return null;
        }

        if (!_identity.IsAiEnabled)
        {
            return null; // No JWT → the gateway 401s; skip the round trip entirely.
        }

        var baseUrl = (_settingsVM.CurrentSettings?.RnAiGatewayUrl ?? string.Empty).TrimEnd('/');
        if (baseUrl.Length == 0)
        {
            return null;
        }

        var cachePath = cacheable ? CachePath(text, languageCode) : null;
        if (cachePath is not null && File.Exists(cachePath))
        {
            try
            {
                // The write time doubles as last-use time, so the trim removes least recently used
                // files first.
                File.SetLastWriteTimeUtc(cachePath, DateTime.UtcNow); // LRU touch
                return await File.ReadAllBytesAsync(cachePath, ct);
            }
            catch
            {
                // fall through and re-synthesize
            }
        }

        try
        {
            // A fresh request id is sent per call, so a cache miss never reuses one.
            using var response = await _http.PostAsJsonAsync(
                baseUrl + "/api/voice/speak",
                new { text, language = languageCode, clientRequestId = Guid.NewGuid().ToString("N") },
                ct);

            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
            {
                // Not signed in, not entitled, or no voice endpoint: stay silent.
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            // Bodies shorter than 44 bytes are refused and never cached.
            if (bytes.Length < 44) // a WAV header is 44 bytes; anything smaller is not audio
            {
                return null;
            }

            if (cachePath is not null)
            {
                // Cache off the hot path; a failed write is just a re-synthesis next time.
                _ = Task.Run(() => StoreAsync(cachePath, bytes));
            }

            return bytes;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    private string CachePath(string text, string language)
    {
        // Language is part of the hash, so the same text in two languages yields two files.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(language + "\n" + text))).ToLowerInvariant();
        // Files are grouped in one folder per normalized language, falling back to en-IN when
        // normalization returns null.
        return Path.Combine(_cacheRoot, VoiceLanguage.Normalize(language) ?? "en-IN", hash + ".wav");
    }

    private async Task StoreAsync(string path, byte[] bytes)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(path, bytes);
            // Trimming follows every stored write, so the cap holds only after the newest file is
            // already on disk.
            TrimCache();
        }
        catch
        {
            // Disk full / permissions: the cache is an optimization, never a correctness requirement.
        }
    }

    private void TrimCache()
    {
        if (!Directory.Exists(_cacheRoot))
        {
            return;
        }

        // Files are sorted oldest write first and deleted in that order until the total is within
        // 20 MB.
        var files = new DirectoryInfo(_cacheRoot).EnumerateFiles("*.wav", SearchOption.AllDirectories)
            .OrderBy(f => f.LastWriteTimeUtc).ToList();
        var total = files.Sum(f => f.Length);
        foreach (var file in files)
        {
            if (total <= CacheCapBytes)
            {
                break;
            }

            try
            {
                // The size is subtracted before Delete, so a failed delete still counts as freed
                // space.
                total -= file.Length;
                file.Delete();
            }
            catch
            {
            }
        }
    }
}
