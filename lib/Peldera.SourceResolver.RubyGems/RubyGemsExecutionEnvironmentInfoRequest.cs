using MediatR;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.RubyGems;

public sealed record RubyGemsExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IRequest;

/// <summary>
/// Logs the gem version of an execution environment.
/// </summary>
public sealed class RubyGemsExecutionEnvironmentInfoRequestHandler : IRequestHandler<RubyGemsExecutionEnvironmentInfoRequest>
{
    public const string VersionCommand = "gem --version";

    private readonly ICommandExecutor _commandExecutor;
    private readonly IExtendedLogger _logger;

    public RubyGemsExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
    {
        _commandExecutor = commandExecutor;
        _logger = logger;
    }

    public async Task Handle(RubyGemsExecutionEnvironmentInfoRequest request, CancellationToken cancellationToken)
    {
        var result = await _commandExecutor.ExecuteCommand(
            new CommandRequest(null, VersionCommand, request.ExecutionEnvironment));
        _logger.Info($"gem version in execution environment {request.ExecutionEnvironment.Key}: {result.Output.Trim()}",
            new { request.ExecutionEnvironment.Env, result.ExitCode });
    }
}
