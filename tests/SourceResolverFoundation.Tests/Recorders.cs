using Autofac;
using Microsoft.Extensions.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics;
using Peldera.SourceResolver.CommandExecution;

namespace SourceResolverFoundation.Tests;

/// <summary>
/// Passes the commands on to the real executor and keeps each with its result, for the
/// execution-environment handlers whose job is to run their tool.
/// </summary>
internal sealed class RecordingCommandExecutor : ICommandExecutor
{
    private readonly ICommandExecutor _inner;

    public RecordingCommandExecutor(ICommandExecutor inner) => _inner = inner;

    public List<(CommandRequest Request, CommandResult Result)> Runs { get; } = new();

    /// <summary>
    /// Runs the action in a scope of its own whose command executor records, and gives the recorder.
    /// </summary>
    public static async Task<RecordingCommandExecutor> Record(ILifetimeScope scope, Func<ILifetimeScope, Task> action)
    {
        var recorder = new RecordingCommandExecutor(scope.Resolve<ICommandExecutor>());
        await using var recording = scope.BeginLifetimeScope(builder => builder.RegisterInstance(recorder).As<ICommandExecutor>());
        await action(recording);
        return recorder;
    }

    public async Task<CommandResult> ExecuteCommand(CommandRequest commandRequest)
    {
        var result = await _inner.ExecuteCommand(commandRequest);
        Runs.Add((commandRequest, result));
        return result;
    }

    public Task<bool> IsCommandSuccessfullyExecuted(CommandRequest commandRequest) => _inner.IsCommandSuccessfullyExecuted(commandRequest);

    public Task<CommandResult> ExecuteCommandAndReadOutputFile(CommandRequest commandRequest) => _inner.ExecuteCommandAndReadOutputFile(commandRequest);
}

/// <summary>
/// Keeps the Info messages, for the execution-environment handlers whose job is to log.
/// </summary>
internal sealed class RecordingLogger : IExtendedLogger
{
    public List<string> InfoMessages { get; } = new();

    public void Info(string message, object additionalInfo = null) => InfoMessages.Add(message);

    public void Debug(string message, object additionalInfo = null) { }

    public void Warning(string message, Exception exception = null, object args = null) { }

    public void Error(string message, Exception exception = null, object parameters = null) { }

    public void Fatal(string message, Exception exception = null, object additionalInfo = null) { }

    public void LogGracefulShutdown(string methodName) { }

    public void StartMessage(string action, string method, string details = null, object additionalInfo = null) { }

    public void FinishMessage(string action, string method, string details = null, object additionalInfo = null) { }

    public void FailMessage(string manifestFile, Exception exception) { }

    public void WriteMetric(ExtendedMetric metric) { }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
        Func<TState, Exception, string> formatter) { }

    public bool IsEnabled(LogLevel logLevel) => false;

    public IDisposable BeginScope<TState>(TState state) => null;
}
