/*
 * Adapts ILogger for one category onto the shared FileLoggerProvider. Each Log call is wrapped in
 * a LogEntry and handed to the provider together with the provider's current scope provider, and
 * the provider formats it right away and queues the text for the file.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Peldera.Logging.FileLogging;

internal sealed class FileLogger : ILogger
{
    private readonly string _categoryName;
    private readonly FileLoggerProvider _provider;

    public FileLogger(string categoryName, FileLoggerProvider provider)
    {
        _categoryName = categoryName;
        _provider = provider;
    }

    public IDisposable BeginScope<TState>(TState state)
    {
        // With no scope provider set, a shared no-op scope is returned, so callers can always
        // dispose the result.
        return _provider.ScopeProvider?.Push(state) ?? NullScope.Instance;
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        // Every level except None counts as enabled, so no per-level filtering happens here.
        return logLevel != LogLevel.None;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }

        ArgumentNullException.ThrowIfNull(formatter);

        var logEntry = new LogEntry<TState>(logLevel, _categoryName, eventId, state, exception, formatter);
        _provider.WriteLog(in logEntry, _provider.ScopeProvider);
    }
    
    private sealed class NullScope : IDisposable
    {
        public static NullScope Instance { get; } = new();
        private NullScope() { }
        public void Dispose() { }
    }
}
