/*
 * Wraps a Serilog logger behind the library's level methods and the Microsoft ILogger interface.
 * Every message goes out through a fixed template, with the caller's text as a property value.
 * Optional additional info is normalized and destructured as a second property. Helper methods
 * build stage messages and metric events. Microsoft ILogger calls are mapped onto the same level
 * methods.
 */
using System;
using Serilog;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics;
using Microsoft.Extensions.Logging;

namespace Peldera.Logging.Logger;

public sealed class ExtendedLogger : IExtendedLogger, Microsoft.Extensions.Logging.ILogger
{
    private readonly Serilog.ILogger _logger;
    /// <summary>
    /// Passing the caller's text as the value of {Message} stops Serilog from parsing braces inside
    /// it as placeholders.
    /// </summary>
    private const string Message = "{Message}";
    /// <summary>
    /// The @ operator tells Serilog to destructure the normalized dictionary into structured fields
    /// rather than calling ToString on it.
    /// </summary>
    private const string MessageAdditionalInfo = "{Message} {@AdditionalInfo}";

    public ExtendedLogger(Serilog.ILogger logger)
    {
        Ensure.NotNull(nameof(logger), logger);
        _logger = logger;
    }

    public void Debug(string message, object additionalInfo = null)
    {
        // Without additional info, the shorter template is used, so the event carries no
        // AdditionalInfo property at all.
        if (additionalInfo == null)
        {
            _logger.Debug(Message, message);
            return;
        }

        _logger.Debug(MessageAdditionalInfo, message, additionalInfo.NormalizeAdditionalInfo());
    }

    public void Info(string message, object additionalInfo = null)
    {
        if (additionalInfo == null)
        {
            _logger.Information(Message, message);
            return;
        }

        _logger.Information(MessageAdditionalInfo, message, additionalInfo.NormalizeAdditionalInfo());
    }

    public void Warning(string message, Exception exception = null, object additionalInfo = null)
    {
        if (additionalInfo == null)
        {
            // The exception may be null; Serilog then writes the event without one.
            _logger.Warning(exception, Message, message);
            return;
        }

        _logger.Warning(exception, MessageAdditionalInfo, message, additionalInfo.NormalizeAdditionalInfo());
    }

    public void Error(string message, Exception exception = null, object additionalInfo = null)
    {
        if (additionalInfo == null)
        {
            _logger.Error(exception, Message, message);
            return;
        }

        _logger.Error(exception, MessageAdditionalInfo, message, additionalInfo.NormalizeAdditionalInfo());
    }

    public void Fatal(string message, Exception exception = null, object additionalInfo = null)
    {
        if (additionalInfo == null)
        {
            _logger.Fatal(exception, Message, message);
            return;
        }

        _logger.Fatal(exception, MessageAdditionalInfo, message, additionalInfo.NormalizeAdditionalInfo());
    }

    public void LogGracefulShutdown(string methodName)
    {
        Ensure.NotNullOrWhitespace(nameof(methodName), methodName);
        // For example, "ImportAsync" logs "ImportAsync was canceled on request" at Information
        // level.
        Info($"{methodName} was canceled on request");
    }

    /// <summary>
    /// For example, StartMessage("import", "RunAsync") logs "Started import [RunAsync]".
    /// </summary>
    public void StartMessage(string action, string method, string details = null, object additionalInfo = null) =>
        Info(StageMessage("Started", action, method, details), additionalInfo);

    public void FinishMessage(string action, string method, string details = null, object additionalInfo = null) =>
        Info(StageMessage("Finished", action, method, details), additionalInfo);

    /// <summary>
    /// The event text is "Failed " followed by the given name, logged at Error level with the
    /// exception attached.
    /// </summary>
    public void FailMessage(string manifestFile, Exception exception) => Error($"Failed {manifestFile}", exception);

    /// <summary>
    /// A metric is an Information event whose text starts with [METRIC] and whose properties are
    /// Name, Value, Type and Dimensions, the form the metric formatters read.
    /// </summary>
    public void WriteMetric(ExtendedMetric metric)
    {
        Ensure.NotNull(nameof(metric), metric);
        // The metric type's enum name is lowercased, so formatters see one casing however the enum
        // member is spelled.
        _logger.Information("[METRIC] {Name} {Value} {Type} {@Dimensions}", metric.Name, metric.Value,
            metric.Type.ToString().ToLowerInvariant(), metric.Dimensions);
    }

    /// <summary>
    /// A null details value drops the trailing text; an empty string keeps a trailing space after
    /// the bracket.
    /// </summary>
    private static string StageMessage(string stage, string action, string method, string details) =>
        details == null ? $"{stage} {action} [{method}]" : $"{stage} {action} [{method}] {details}";

    // Implementing ILogger interface methods
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        // Only LogLevel.None is rejected here; level filtering otherwise happens in Microsoft's
        // filter rules and in Serilog's minimum level.
        if (!IsEnabled(logLevel))
        {
            return;
        }

        // Only the formatted text is kept, and the structured values inside state are not passed
        // on as separate properties.
        string message = formatter(state, exception);
        
        switch (logLevel)
        {
            case LogLevel.Information:
                Info(message);
                break;
            case LogLevel.Debug:
                Debug(message);
                break;
            case LogLevel.Error:
                Error(message, exception);
                break;
            case LogLevel.Warning:
                Warning(message, exception);
                break;
            case LogLevel.Critical:
                Fatal(message, exception);
                break;
            // Trace, and any other level not listed, is written at Debug level.
            default:
                Debug(message);
                break;
        }
    }

    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

    /// <summary>
    /// Scopes are not tracked; callers receive null instead of a disposable.
    /// </summary>
    public IDisposable BeginScope<TState>(TState state) => null;
}
