using Peldera.Logging.Metrics;

namespace Peldera.Logging.Abstractions.Interfaces;

/// <summary>
/// The library's logger: message-first calls with optional extra data, on top of
/// Microsoft.Extensions.Logging.ILogger.
/// </summary>
public interface IExtendedLogger : Microsoft.Extensions.Logging.ILogger
{
    void Debug(string message, object additionalInfo = null);

    void Info(string message, object additionalInfo = null);

    void Warning(string message, Exception exception = null, object args = null);

    void Error(string message, Exception exception = null, object parameters = null);

    void Fatal(string message, Exception exception = null, object additionalInfo = null);

    void LogGracefulShutdown(string methodName);

    /// <summary>
    /// Logs the start of an action run by a method.
    /// </summary>
    void StartMessage(string action, string method, string details = null, object additionalInfo = null);

    /// <summary>
    /// Logs the end of an action run by a method.
    /// </summary>
    void FinishMessage(string action, string method, string details = null, object additionalInfo = null);

    /// <summary>
    /// Logs the failure of the work on one manifest file.
    /// </summary>
    void FailMessage(string manifestFile, Exception exception);

    /// <summary>
    /// Writes the metric as one metric line.
    /// </summary>
    void WriteMetric(ExtendedMetric metric);
}
