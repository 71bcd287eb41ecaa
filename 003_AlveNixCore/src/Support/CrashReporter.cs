using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlveNix.Core.Diagnostics;
using AlveNix.Core.Interfaces;

namespace AlveNix.Core.Support;

/// <summary>
/// Turns an unhandled exception into a small, scrubbed report — durably, before the process dies,
/// so it survives to the next launch.
///
/// Two things matter here, because both are how a crash reporter can make a product worse:
///
/// * It must NEVER throw. A reporter that raises a second exception while handling the first
///   replaces a bug report with a dead worker. Every step is guarded, and the send is best-effort.
/// * It must NEVER send mail content. The payload is an exception type, a scrubbed and capped
///   message and a capped frame list — nothing raw.
///
/// The crash is kept on disk and only sent on the <b>next</b> launch, with the call on the caller
/// rather than here, so the upload cannot race a process that is going away.
/// </summary>
public class CrashReporter
{
    /// <summary>
    /// Ceiling on frames. Enough to find the cause; small enough that the payload cannot be
    /// inflated by a pathological stack.
    /// </summary>
    public const int MaxFrames = 30;

    /// <summary>
    /// Ceiling on the message.
    /// </summary>
    private const int MaxMessage = 1000;

    private readonly SupportEnvironment _env;
    private readonly SupportClient _client;
    private readonly ILoggerService _logger;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// 0 or 1; changed only through Interlocked so two callers racing Install still add one
    /// handler.
    /// </summary>
    private int _installed;

    /// <param name="clock">Injectable so a test can age a crash out without waiting a week.</param>
    public CrashReporter(SupportEnvironment env, SupportClient client, ILoggerService logger,
                         Func<DateTimeOffset>? clock = null)
    {
        _env = env;
        _client = client;
        _logger = logger;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Where a crash waiting to be sent is held.
    /// </summary>
    public string PendingPath => _env.PendingCrashPath;

    /// <summary>
    /// Register with the current domain. Idempotent, so a second window or a re-init cannot stack
    /// two handlers and write one crash twice.
    /// </summary>
    public void Install()
    {
        // Exchange returns the old value, so only the first call gets past here.
        if (Interlocked.Exchange(ref _installed, 1) == 1) return;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // A non-CLR object can be thrown and has no stack. Nothing scrubbed to say about that.
            if (e.ExceptionObject is Exception ex) Record(ex);
        };
    }

    /// <summary>
    /// Capture a crash. Total: it cannot throw, and returning is as fast as a file write.
    ///
    /// Synchronous, in the handler, because the process is already dying — deferring is what loses
    /// the crash in practice. The write is tiny and goes to disk, not the network.
    /// </summary>
    public void Record(Exception ex)
    {
        if (ex is null) return;
        try
        {
            var summary = BuildSummary(ex, _env, _clock());
            // The folder may not exist on the first crash ever recorded.
            Directory.CreateDirectory(Path.GetDirectoryName(PendingPath)!);

            // One crash held, not a history — the log keeps the history. Overwriting caps this at
            // a single small file and means a crash loop cannot grow it.
            var tmp = PendingPath + ".tmp";
            // Written to a side file and moved in, so a process dying mid-write leaves the
            // previous file or the new one, never half of either.
            File.WriteAllText(tmp, JsonSerializer.Serialize(summary, SupportClient.Json));
            File.Move(tmp, PendingPath, overwrite: true);
        }
        catch
        {
            // Swallowed on purpose. We are inside the crash handler; there is nowhere left to
            // report this, and raising would only hide the original exception.
        }
    }

    /// <summary>
    /// Read the crash waiting from a previous run, or null if there is none.
    ///
    /// An unreadable file is treated as no crash and removed.
    /// </summary>
    public CrashSummary? ReadPending()
    {
        try
        {
            if (!File.Exists(PendingPath)) return null;
            // A file holding the JSON literal null also yields null here and is treated as no
            // crash.
            return JsonSerializer.Deserialize<CrashSummary>(File.ReadAllText(PendingPath), SupportClient.Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable file is removed so it cannot block every later launch.
            Delete();
            return null;
        }
    }

    /// <summary>
    /// Send the waiting crash, if any. It is cleared once sent, once stale, or once the server
    /// refuses it for any reason but a missing sign-in; otherwise it is kept for a later try.
    /// </summary>
    public async Task<bool> SendPendingAsync(CancellationToken ct = default)
    {
        var summary = ReadPending();
        // True means nothing is left to send, not that anything was sent.
        if (summary is null) return true;

        // Stale is dropped, not sent: the app has moved on and the report describes a version a
        // user may no longer have.
        if (_clock() - summary.OccurredAt > SupportOutbox.KeepFor)
        {
            Delete();
            return true;
        }

        // A network failure or cancellation arrives here as a non-Ok result and lands in the
        // keep-for-later path below.
        var result = await _client.SendCrashAsync(summary, ct).ConfigureAwait(false);
        if (result.Ok)
        {
            Delete();
            _logger.LogInformation($"[Support] crash summary sent (accepted={result.Value?.Accepted ?? false})");
            return true;
        }

        // Anything the server refused is not retried. 401 keeps it — the user may sign in.
        if (result.Outcome == SupportOutcome.Rejected && result.Status != 401)
        {
            Delete();
            _logger.LogWarning($"[Support] crash summary refused ({result.Status}); dropped");
            return true;
        }

        // Everything else keeps it for the next try.
        return false;
    }

    private void Delete()
    {
        // Best-effort: a file that cannot be removed is left and tried again next launch.
        try { if (File.Exists(PendingPath)) File.Delete(PendingPath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Build the summary. Static so the test exercises the real path rather than a stand-in.
    /// </summary>
    public static CrashSummary BuildSummary(Exception ex, SupportEnvironment env, DateTimeOffset now)
    {
        var unwrapped = Unwrap(ex);
        // Frames are taken from the unwrapped exception, so the hash groups by where the crash
        // began, not by the wrapper.
        var frames = FramesOf(unwrapped);

        // Full name on purpose: two types both called "Exception" in different namespaces are
        // different crashes and should group apart.
        var type = unwrapped.GetType().FullName ?? unwrapped.GetType().Name;

        return new CrashSummary
        {
            Product = env.Product,
            AppVersion = env.AppVersion,
            Platform = env.Platform,
            OsVersion = env.OsVersion,
            ExceptionType = type,
            Message = CleanMessage(unwrapped.Message),
            Frames = frames,
            Hash = HashOf(type, frames),
            OccurredAt = now,
        };
    }

    /// <summary>
    /// Look through the wrappers that hide where a crash actually started: a
    /// <see cref="TargetInvocationException"/> with an inner exception, and an
    /// <see cref="AggregateException"/> holding exactly one.
    ///
    /// Bounded, so a bug report cannot hang the thing making it.
    /// </summary>
    public static Exception Unwrap(Exception ex)
    {
        // Ten levels of wrapping at most; deeper nesting returns whatever exception the loop has
        // reached.
        for (var i = 0; i < 10; i++)
        {
            switch (ex)
            {
                // A TargetInvocationException with no inner exception is kept as it is.
                case TargetInvocationException tie when tie.InnerException is { } inner:
                    ex = inner;
                    continue;

                // An AggregateException with zero or several inner exceptions is kept whole, since
                // none of them is the single cause.
                case AggregateException ag when ag.InnerExceptions is { Count: 1 } and not null:
                    ex = ag.InnerExceptions[0];
                    continue;

                default:
                    return ex;
            }
        }
        return ex;
    }

    /// <summary>
    /// The stack as file-and-line-free method names, one per line.
    ///
    /// Paths, line numbers and offsets are stripped on purpose: they leak the developer's machine
    /// and defeat grouping by making the same crash hash differently on every build.
    /// </summary>
    public static List<string> FramesOf(Exception ex)
    {
        var frames = new List<string>();
        var st = ex.StackTrace;
        if (string.IsNullOrEmpty(st)) return frames;

        // Lines split on '\n' may keep a '\r'; the Trim below removes it.
        foreach (var raw in st.Split('\n'))
        {
            // "at Ns.Type.Method(Args) in C:\src\File.cs:line 42" — keep only the method.
            var line = raw.Trim();
            // Lines such as "--- End of stack trace ---" markers do not start with "at " and are
            // skipped.
            if (!line.StartsWith("at ", StringComparison.Ordinal)) continue;

            line = line[3..];
            var inAt = line.IndexOf(" in ", StringComparison.Ordinal);
            // inAt > 0 rather than >= 0: a " in " at the very start would leave an empty frame.
            if (inAt > 0) line = line[..inAt];

            // An offset suffix (" + 0x2f") changes between builds, so it goes too.
            var offset = line.IndexOf(" + 0x", StringComparison.Ordinal);
            if (offset > 0) line = line[..offset];

            frames.Add(line.Trim());
            // Stops at MaxFrames, so at most 30 frames are kept and hashed.
            if (frames.Count == MaxFrames) break;
        }
        return frames;
    }

    /// <summary>
    /// Group key. Type plus frames, so two crashes at the same place with different messages land
    /// together while the same exception from different code does not.
    /// </summary>
    public static string HashOf(string exceptionType, IEnumerable<string> frames)
    {
        // The newline between type and frames keeps "A" + ["B"] and "AB" + [] from hashing alike.
        var material = exceptionType + "\n" + string.Join("\n", frames);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    /// <summary>
    /// Scrub a message and cap its length. Goes through both <see cref="LogRedactor.RedactLine"/>
    /// and <see cref="LogRedaction.Mask"/>.
    /// </summary>
    private static string CleanMessage(string? message)
    {
        var cleaned = LogRedaction.Mask(LogRedactor.RedactLine(message ?? ""));
        // Cut after scrubbing, so a mask is never split by the cap and a value it hid cannot
        // reappear.
        return cleaned.Length <= MaxMessage ? cleaned : cleaned[..MaxMessage];
    }
}
