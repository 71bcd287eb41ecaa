using Serilog.Events;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Context;
using Serilog.Formatting.Display;

namespace AlveNix.Core.Diagnostics;

/// <summary>
/// Carries one id per logical operation so log lines from a single send or sync can be grouped.
/// </summary>
public static class Correlation
{
    // Per logical async operation, not a global: a concurrent caller's Begin/Dispose can't overwrite a
    // still-running operation's CorrelationId. Dispose restores the enclosing operation's value rather
    // than blanking it.
    private static readonly AsyncLocal<string?> _current = new();
    /// <summary>
    /// Null outside any Begin scope.
    /// </summary>
    public static string? Current => _current.Value;

    /// <summary>
    /// Twelve hex characters of a GUID: short enough to read in a log, and repeats remain unlikely.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Starts a scoped correlation: the id is BOTH pushed onto the Serilog
    /// ambient LogContext <em>and</em> made available via <see cref="Current"/>. Dispose to end.
    /// A fresh id is generated unless <paramref name="key"/> is supplied.
    /// </summary>
    // NEVER pass tokens / URIs / body / recipients / subjects as keys.
    public static IDisposable Begin(string operation, string? key = null)
    {
        // The enclosing value is captured so Dispose can restore it for nested scopes.
        var previous = _current.Value;
        // Example: Begin("send") gives "send-" plus 12 hex characters; Begin("send", "42") gives
        // "send-42".
        var id = string.IsNullOrWhiteSpace(key) ? $"{operation}-{NewId()}" : $"{operation}-{key}";
        _current.Value = id;
        // Also push it into the ambient Serilog LogContext, so enriched loggers see it.
        IDisposable pushed = LogContext.PushProperty("CorrelationId", id);
        // The Scope pairs the AsyncLocal restore with the LogContext pop so both end together.
        return new Scope(previous, pushed);
    }

    /// <summary>
    /// Returns the current correlation id, or a fresh one ({operation}-{id}).</summary>
    public static string CurrentOrNew(string operation) => _current.Value ?? ($"{operation}-{NewId()}");

    /// <summary>
    /// A primary-constructor class holding the value to restore and the LogContext handle.
    /// </summary>
    private sealed class Scope(string? previous, IDisposable pushed) : IDisposable
    {
        private bool _done;
        public void Dispose()
        {
            // A second Dispose does nothing, so the enclosing value is not restored twice over a
            // later scope.
            if (_done) return;
            _done = true;
            _current.Value = previous;   // restore, so a nested/concurrent caller resumes cleanly
            pushed.Dispose();            // pops ONLY its own LogContext entry
        }
    }
}
