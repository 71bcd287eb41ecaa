/*
 * Tags each outgoing HTTP request with a correlation id from Correlation.CurrentOrNew, times the
 * call and writes one log line for it. Status 400 and above, or a call slower than SlowMs, logs a
 * Warning, and anything else logs Information. A caller's cancellation is logged at Information,
 * any other exception at Warning, and both are rethrown.
 */
using System.Diagnostics;
using AlveNix.Core.Diagnostics;
using Serilog.Events;

namespace AlveNix.Core.Auth;

[DebuggerNonUserCode]
public sealed class CorrelationLoggingHandler : DelegatingHandler
{
    private const int SlowMs = 3000;
    private const string CorrelationHeader = "X-Correlation-Id";
    public CorrelationLoggingHandler(HttpMessageHandler inner) : base(inner) { }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var cid = Correlation.CurrentOrNew("http");
        // A header the caller already set wins, so the request keeps its own id.
        if (!request.Headers.Contains(CorrelationHeader))
            request.Headers.TryAddWithoutValidation(CorrelationHeader, cid);

        // Host plus path leaves out the query string, so query values never reach the log.
        var target = request.RequestUri is { } u ? u.Host + u.AbsolutePath : "?";
        var sw = Stopwatch.StartNew();
        try
        {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            sw.Stop();
            var code = (int)response.StatusCode;
            // 404 in 50 ms gives Warning, 200 in 3500 ms gives Warning, and 200 in exactly 3000 ms
            // gives Information because the test is strictly greater.
            var level = code >= 400 || sw.ElapsedMilliseconds > SlowMs ? LogEventLevel.Warning : LogEventLevel.Information;
            Serilog.Log.Write(level, "[Http] {Method} {Target} -> {Status} in {ElapsedMs} ms (cid {Cid})",
                request.Method.Method, target, code, sw.ElapsedMilliseconds, cid);
            return response;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancellation whose token was not the caller's misses this filter and is logged as
            // a failure.
            Serilog.Log.Information("[Http] {Method} {Target} cancelled after {ElapsedMs} ms (cid {Cid})",
                request.Method.Method, target, sw.ElapsedMilliseconds, cid);
            throw;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Http] {Method} {Target} failed after {ElapsedMs} ms: {Error} (cid {Cid})",
                request.Method.Method, target, sw.ElapsedMilliseconds, ex.GetType().Name, cid);
            throw;
        }
    }
}
