using MediatR;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Poetry;

public sealed record PoetryExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IRequest;

public sealed class PoetryExecutionEnvironmentInfoRequestHandler : IRequestHandler<PoetryExecutionEnvironmentInfoRequest>
{
    private readonly ICommandExecutor _commandExecutor;
    private readonly IExtendedLogger _logger;

    public PoetryExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
    {
        _commandExecutor = commandExecutor;
        _logger = logger;
    }

    public async Task Handle(PoetryExecutionEnvironmentInfoRequest request, CancellationToken cancellationToken)
    {
        var result = await _commandExecutor.ExecuteCommand(
            new CommandRequest(null, "poetry --version", request.ExecutionEnvironment));
        _logger.Info($"poetry version in execution environment {request.ExecutionEnvironment.Key}: {result.Output.Trim()}",
            new { request.ExecutionEnvironment.Env, result.ExitCode });
    }
}
