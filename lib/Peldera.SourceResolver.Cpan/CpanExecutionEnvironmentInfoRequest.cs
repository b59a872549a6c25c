using MediatR;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Cpan;

public sealed record CpanExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IRequest;

/// <summary>
/// Logs the cpan version of an execution environment.
/// </summary>
public sealed class CpanExecutionEnvironmentInfoRequestHandler : IRequestHandler<CpanExecutionEnvironmentInfoRequest>
{
    public const string VersionCommand = "cpan -v";

    private readonly ICommandExecutor _commandExecutor;
    private readonly IExtendedLogger _logger;

    public CpanExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
    {
        _commandExecutor = commandExecutor;
        _logger = logger;
    }

    public async Task Handle(CpanExecutionEnvironmentInfoRequest request, CancellationToken cancellationToken)
    {
        var result = await _commandExecutor.ExecuteCommand(
            new CommandRequest(null, VersionCommand, request.ExecutionEnvironment));
        _logger.Info($"cpan version in execution environment {request.ExecutionEnvironment.Key}: {result.Output.Trim()}",
            new { request.ExecutionEnvironment.Env, result.ExitCode });
    }
}
