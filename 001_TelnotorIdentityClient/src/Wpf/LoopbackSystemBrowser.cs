using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using IdentityModel.OidcClient.Browser;

namespace Telnotor.Identity.Client.Wpf;

/// <summary>
/// Signs in through the user's own browser (RFC 8252): the authorize URL opens in the system
/// browser, and the redirect comes back to a listener on a loopback port of this machine.
/// The port is picked once, when the browser is made, so every flow that shares this instance
/// (Telnotor sign-in, Microsoft mail OAuth) uses the one <see cref="RedirectUri"/>.
/// </summary>
public sealed class LoopbackSystemBrowser : IBrowser
{
    private readonly string _appName;

    /// <summary>The loopback address the identity provider redirects to, e.g. "http://127.0.0.1:49321/".</summary>
    public string RedirectUri { get; }

    /// <param name="appName">Named on the page the browser shows once the redirect has arrived.</param>
    public LoopbackSystemBrowser(string appName)
    {
        _appName = appName;
        RedirectUri = $"http://127.0.0.1:{FreePort()}/";
    }

    public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
    {
        var end = new Uri(string.IsNullOrEmpty(options.EndUrl) ? RedirectUri : options.EndUrl);
        using var listener = new HttpListener();
        listener.Prefixes.Add($"{end.Scheme}://{end.Host}:{end.Port}/");
        listener.Start();

        try
        {
            OpenSystemBrowser(options.StartUrl);
        }
        catch (Exception ex)
        {
            return new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = "The system browser could not be opened: " + ex.Message };
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // OidcClient's default is five minutes; a zero or negative value means no limit of its own.
        if (options.Timeout > TimeSpan.Zero)
            timeout.CancelAfter(options.Timeout);
        // GetContextAsync takes no token: stopping the listener ends the wait.
        using var stop = timeout.Token.Register(listener.Stop);

        try
        {
            while (true)
            {
                var context = await listener.GetContextAsync().ConfigureAwait(false);
                var request = context.Request;
                // Anything else the browser asks for (favicon.ico) is not the redirect.
                if (!string.Equals(request.Url?.AbsolutePath, end.AbsolutePath, StringComparison.Ordinal))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }

                // response_mode=form_post sends the answer as the body; the default sends it in the query.
                string response = request.Url!.AbsoluteUri;
                if (request.HttpMethod == "POST" && request.HasEntityBody)
                {
                    using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
                    response = end.GetLeftPart(UriPartial.Path) + "?" + await reader.ReadToEndAsync(CancellationToken.None).ConfigureAwait(false);
                }

                await RespondAsync(context.Response).ConfigureAwait(false);
                return new BrowserResult { ResultType = BrowserResultType.Success, Response = response };
            }
        }
        catch (Exception ex) when (timeout.IsCancellationRequested && ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
        {
            return cancellationToken.IsCancellationRequested
                ? new BrowserResult { ResultType = BrowserResultType.UserCancel, Error = "The sign-in was cancelled." }
                : new BrowserResult { ResultType = BrowserResultType.Timeout, Error = "The sign-in did not finish in time." };
        }
    }

    private async Task RespondAsync(HttpListenerResponse response)
    {
        var name = WebUtility.HtmlEncode(_appName);
        var html = Encoding.UTF8.GetBytes(
            "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + name + "</title></head>" +
            "<body style=\"font-family:sans-serif;text-align:center;margin-top:15%\">" +
            "<h2>You're signed in</h2><p>You can close this tab and return to " + name + ".</p></body></html>");
        response.StatusCode = 200;
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = html.Length;
        await response.OutputStream.WriteAsync(html).ConfigureAwait(false);
        response.Close();
    }

    /// <summary>The platform's opener: the shell on Windows, open(1) on macOS, xdg-open elsewhere.</summary>
    private static void OpenSystemBrowser(string url)
    {
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(url) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { UseShellExecute = false, ArgumentList = { url } };
        using var _ = Process.Start(start);
    }

    /// <summary>A port nothing listens on right now, asked of the operating system.</summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
        finally { probe.Stop(); }
    }
}
