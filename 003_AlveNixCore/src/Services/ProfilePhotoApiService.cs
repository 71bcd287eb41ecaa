using System.Net;
using System.Net.Http.Headers;
using AlveNix.Core.AppData;
using AlveNix.Core.Auth;
using AlveNix.Core.Interfaces;

namespace AlveNix.Core.Services;

/// <summary>
/// Profile pictures on the TelnoTor Portal: the signed-in user's own (read, replace, remove) and
/// anyone else's by address. Lookups report a <see cref="PhotoLookupStatus"/>, so a caller caching
/// them can tell "has no photo" from "could not ask".
/// </summary>
public class ProfilePhotoApiService
{
    /// <summary>The largest picture sent; the picker's crop is far below this.</summary>
    public const int MaxUploadBytes = 2 * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly IdentitySession _identity;
    private readonly ILoggerService _logger;
    private readonly Func<string?> _baseUrl;

    public ProfilePhotoApiService(IdentitySession identity, ILoggerService logger, IAccessTokenProvider? tokenProvider = null)
        : this(identity, logger,
               tokenProvider is null ? new HttpClient() : new HttpClient(new BearerTokenHandler(tokenProvider)),
               () => ApiEndpoints.PortalApiUrl)
    {
    }

    /// <summary>Test seam — points the service at a canned handler.</summary>
    public static ProfilePhotoApiService ForTests(IdentitySession identity, ILoggerService logger,
                                                  HttpMessageHandler handler, string baseUrl)
        => new(identity, logger, new HttpClient(handler), () => baseUrl);

    private ProfilePhotoApiService(IdentitySession identity, ILoggerService logger, HttpClient http, Func<string?> baseUrl)
    {
        _identity = identity;
        _logger = logger;
        _http = http;
        _http.Timeout = TimeSpan.FromSeconds(20);
        _baseUrl = baseUrl;
    }

    // ---- paths ------------------------------------------------------------------------------------

    /// <summary>The Portal root, or null with no server or no sign-in (nothing is asked then).</summary>
    private string? Root
    {
        get
        {
            var url = (_baseUrl() ?? string.Empty).TrimEnd('/');
            return url.Length == 0 || !_identity.IsSignedIn ? null : url + "/portal/api/v1";
        }
    }

    private static string MinePath(string root) => root + "/me/photo";
    private static string OfPath(string root, string address) => root + "/photos/" + Uri.EscapeDataString(address);

    // ---- calls ------------------------------------------------------------------------------------

    /// <summary>The signed-in user's own picture.</summary>
    public Task<(PhotoLookupStatus Status, byte[]? Bytes)> GetMyPhotoAsync(CancellationToken ct = default)
        => Root is { } root ? GetAsync(MinePath(root), ct) : Task.FromResult<(PhotoLookupStatus, byte[]?)>((PhotoLookupStatus.Unavailable, null));

    /// <summary>The picture of whoever owns <paramref name="address"/>, when they have one.</summary>
    public Task<(PhotoLookupStatus Status, byte[]? Bytes)> GetPhotoAsync(string address, CancellationToken ct = default)
    {
        var a = address?.Trim().ToLowerInvariant();
        return Root is { } root && !string.IsNullOrEmpty(a)
            ? GetAsync(OfPath(root, a), ct)
            : Task.FromResult<(PhotoLookupStatus, byte[]?)>((PhotoLookupStatus.Unavailable, null));
    }

    private async Task<(PhotoLookupStatus, byte[]?)> GetAsync(string url, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync(url, ct);
            // Only the server's own "none" is NotFound; every other failure is Unavailable.
            if (resp.StatusCode == HttpStatusCode.NotFound) return (PhotoLookupStatus.NotFound, null);
            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogWarning($"[Photo] lookup HTTP {(int)resp.StatusCode}");
                return (PhotoLookupStatus.Unavailable, null);
            }
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            return bytes.Length == 0 ? (PhotoLookupStatus.NotFound, null) : (PhotoLookupStatus.Found, bytes);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[Photo] lookup failed ({ex.GetType().Name})");
            return (PhotoLookupStatus.Unavailable, null);
        }
    }

    /// <summary>Replaces the signed-in user's picture. Null on success, otherwise why not.</summary>
    public async Task<string?> UploadMyPhotoAsync(byte[] image, CancellationToken ct = default)
    {
        if (Root is not { } root) return "Sign in to TelnoTor to change your picture.";
        if (image.Length == 0) return "The picture is empty.";
        if (image.Length > MaxUploadBytes) return "The picture is too large.";

        try
        {
            using var content = new ByteArrayContent(image);
            content.Headers.ContentType = new MediaTypeHeaderValue(MediaTypeOf(image));
            using var resp = await _http.PutAsync(MinePath(root), content, ct);
            if (resp.IsSuccessStatusCode) return null;
            _logger.LogWarning($"[Photo] upload HTTP {(int)resp.StatusCode}");
            return resp.StatusCode switch
            {
                HttpStatusCode.NotFound => "Your company's TelnoTor doesn't keep profile pictures yet.",
                HttpStatusCode.RequestEntityTooLarge => "The picture is too large.",
                HttpStatusCode.UnsupportedMediaType => "Use a PNG or JPEG picture.",
                _ => $"TelnoTor couldn't save the picture ({(int)resp.StatusCode}).",
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[Photo] upload failed ({ex.GetType().Name})");
            return "Couldn't reach TelnoTor. Check the connection and try again.";
        }
    }

    /// <summary>Removes the signed-in user's picture; one that is already gone counts as removed.</summary>
    public async Task<bool> DeleteMyPhotoAsync(CancellationToken ct = default)
    {
        if (Root is not { } root) return false;
        try
        {
            using var resp = await _http.DeleteAsync(MinePath(root), ct);
            return resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.NotFound;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[Photo] delete failed ({ex.GetType().Name})");
            return false;
        }
    }

    /// <summary>PNG and JPEG by their signatures; the pickers produce one or the other.</summary>
    public static string MediaTypeOf(byte[] image) =>
        image.Length >= 8 && image[0] == 0x89 && image[1] == 0x50 && image[2] == 0x4E && image[3] == 0x47
            ? "image/png"
            : image.Length >= 3 && image[0] == 0xFF && image[1] == 0xD8 && image[2] == 0xFF
                ? "image/jpeg"
                : "application/octet-stream";
}
