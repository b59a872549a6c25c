using MediatR;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.CocoaPods;

public sealed record CocoaPodsExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IRequest;

/// <summary>
/// Logs the pod version of an execution environment.
/// </summary>
public sealed class CocoaPodsExecutionEnvironmentInfoRequestHandler : IRequestHandler<CocoaPodsExecutionEnvironmentInfoRequest>
{
    public const string VersionCommand = "pod --version";

    private readonly ICommandExecutor _commandExecutor;
    private readonly IExtendedLogger _logger;

    public CocoaPodsExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
    {
        _commandExecutor = commandExecutor;
        _logger = logger;
    }

    public async Task Handle(CocoaPodsExecutionEnvironmentInfoRequest request, CancellationToken cancellationToken)
    {
        var result = await _commandExecutor.ExecuteCommand(
            new CommandRequest(null, VersionCommand, request.ExecutionEnvironment));
        _logger.Info($"pod version in execution environment {request.ExecutionEnvironment.Key}: {result.Output.Trim()}",
            new { request.ExecutionEnvironment.Env, result.ExitCode });
    }
}
