using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AlveNix.Core.AppData;
using Microsoft.Web.WebView2.Core;

namespace SyvaNix.Helpers
{
    /// <summary>
    /// One WebView2 environment for the whole app. Every editor's WebView2 shares it, so they share one
    /// browser process and one user-data folder (&lt;LocalApplicationData&gt;/&lt;app&gt;/WebView2) instead
    /// of the default folder next to the executable, which may not be writable.
    /// </summary>
    public static class WebView2Factory
    {
        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static CoreWebView2Environment? _environment;

        public static async Task<CoreWebView2Environment> GetSharedEnvironmentAsync()
        {
            if (_environment != null) return _environment;

            await Gate.WaitAsync();
            try
            {
                if (_environment == null)
                {
                    var userDataFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        AppBranding.LocalFolderName, "WebView2");
                    Directory.CreateDirectory(userDataFolder);
                    _environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                }
                return _environment;
            }
            finally
            {
                Gate.Release();
            }
        }
    }
}
