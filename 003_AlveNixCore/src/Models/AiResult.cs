/*
 * Carries an AI operation's outcome: success with a value, failure with an error text, or
 * cancellation.
 */
namespace AlveNix.Core.Models;

/// <summary>Outcome of an L2 Ai-client operation.</summary>
public class AiResult<T>
{
    public bool Success { get; init; }

    public bool Cancelled { get; init; }

    public T? Value { get; init; }

    public string Error { get; init; } = string.Empty;

    public static AiResult<T> Ok(T value) => new() { Success = true, Value = value };

    public static AiResult<T> Fail(string error) => new() { Error = error };

    /// <summary>
    /// Success stays false here too, so code checking only Success treats a cancellation as a
    /// failure.
    /// </summary>
    public static AiResult<T> Cancel() => new() { Cancelled = true, Error = "Cancelled" };
}
