using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Telnotor.Identity.Client.Wpf;

/// <summary>
/// Keeps the Telnotor sign-in tokens in the user's local application data folder
/// (&lt;LocalApplicationData&gt;/&lt;folder&gt;/tokens.dat), encrypted with Windows DPAPI for the
/// current user, so only this Windows account on this machine can read them back.
/// </summary>
public sealed class DpapiTokenStore : ITokenStore
{
    /// <summary>Binds the ciphertext to this use, so another app's DPAPI blob can't be swapped in.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Telnotor.Identity.Client.Wpf.DpapiTokenStore");

    private readonly string _filePath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <param name="folder">The app's folder name under the local application data folder.</param>
    public DpapiTokenStore(string folder)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _filePath = Path.Combine(local, folder, "tokens.dat");
    }

    public async Task<TokenBundle?> LoadAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_filePath))
                return null;
            var cipher = await File.ReadAllBytesAsync(_filePath, ct).ConfigureAwait(false);
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<TokenBundle>(plain);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or CryptographicException or JsonException)
        {
            // A corrupt file, or one written by another Windows account, reads as signed out.
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(TokenBundle tokens, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        var plain = JsonSerializer.SerializeToUtf8Bytes(tokens);
        var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            // Written beside the target and moved into place, so a crash never leaves half a file.
            var temporary = _filePath + ".tmp";
            await File.WriteAllBytesAsync(temporary, cipher, ct).ConfigureAwait(false);
            File.Move(temporary, _filePath, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (File.Exists(_filePath))
                File.Delete(_filePath);
        }
        finally
        {
            _gate.Release();
        }
    }
}
