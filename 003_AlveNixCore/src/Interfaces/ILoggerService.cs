/*
 * Logs at three levels; only errors take an optional exception.
 */
namespace AlveNix.Core.Interfaces;

public interface ILoggerService
{
    void LogInformation(string message);
    void LogWarning(string message);
    void LogError(string message, Exception? ex = null);
}
