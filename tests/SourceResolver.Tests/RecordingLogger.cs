/*
 * Records metrics and Info and Warning messages in memory, so tests can assert on what a scan
 * logged; every other logging call is discarded.
 */
using Microsoft.Extensions.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics;

namespace SourceResolver.Tests;

/// <summary>
/// Keeps the metrics and the Info and Warning messages.
/// </summary>
public sealed class RecordingLogger : IExtendedLogger
{
    public List<ExtendedMetric> Metrics { get; } = new();

    public List<string> InfoMessages { get; } = new();

    public List<string> WarningMessages { get; } = new();

    public void WriteMetric(ExtendedMetric metric)
    {
        // Each list is locked on its own because a scan may log from several tasks at once, and
        // List does not guard itself against concurrent adds.
        lock (Metrics) Metrics.Add(metric);
    }

    public void Info(string message, object additionalInfo = null)
    {
        lock (InfoMessages) InfoMessages.Add(message);
    }

    public void Debug(string message, object additionalInfo = null) { }

    public void Warning(string message, Exception exception = null, object args = null)
    {
        lock (WarningMessages) WarningMessages.Add(message);
    }

    public void Error(string message, Exception exception = null, object parameters = null) { }

    public void Fatal(string message, Exception exception = null, object additionalInfo = null) { }

    public void LogGracefulShutdown(string methodName) { }

    public void StartMessage(string action, string method, string details = null, object additionalInfo = null) { }

    public void FinishMessage(string action, string method, string details = null, object additionalInfo = null) { }

    public void FailMessage(string manifestFile, Exception exception) { }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
        Func<TState, Exception, string> formatter) { }

    /// <summary>
    /// Returning false tells callers that go through ILogger that no level is enabled; Log discards
    /// anything written anyway.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => false;

    public IDisposable BeginScope<TState>(TState state) => null;
}
