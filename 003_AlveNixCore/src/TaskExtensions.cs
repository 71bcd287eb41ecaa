using AlveNix.Core.Interfaces;

namespace AlveNix.Core;

/// <summary>Starting a task from synchronous code (event handlers, commands) without losing its failure.</summary>
public static class TaskExtensions
{
    /// <summary>
    /// Lets <paramref name="task"/> run on without awaiting it. A failure is logged through
    /// <paramref name="logger"/> (or Serilog when none is given) under <paramref name="name"/>;
    /// a cancellation is not a failure and is dropped.
    /// </summary>
    public static async void SafeFireAndForget(this Task task, ILoggerService? logger = null, string? name = null)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            var what = string.IsNullOrEmpty(name) ? "background task" : name;
            try
            {
                if (logger != null) logger.LogError($"[{what}] failed: {ex.Message}", ex);
                else Serilog.Log.Error(ex, "[{Task}] failed", what);
            }
            catch
            {
                // Logging must not bring down the process from an async void method.
            }
        }
    }
}
