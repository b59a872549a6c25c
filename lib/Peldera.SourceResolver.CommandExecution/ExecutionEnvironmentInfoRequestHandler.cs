using MediatR;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.CommandExecution;

/// <summary>
/// Runs a package manager's version command in the request's execution environment and logs the
/// output as "{tool} version in execution environment {key}: {output}". Each package manager's
/// handler names its tool and command.
/// </summary>
public abstract class ExecutionEnvironmentInfoRequestHandler<TRequest> : IRequestHandler<TRequest>
    where TRequest : IExecutionEnvironmentInfoRequest
{
    private readonly ICommandExecutor _commandExecutor;
    private readonly IExtendedLogger _logger;
    private readonly string _tool;
    private readonly string _versionCommand;

    protected ExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger, string tool, string versionCommand)
    {
        _commandExecutor = commandExecutor;
        _logger = logger;
        _tool = tool;
        _versionCommand = versionCommand;
    }

    public async Task Handle(TRequest request, CancellationToken cancellationToken)
    {
        var result = await _commandExecutor.ExecuteCommand(
            new CommandRequest(null, _versionCommand, request.ExecutionEnvironment));
        _logger.Info($"{_tool} version in execution environment {request.ExecutionEnvironment.Key}: {result.Output.Trim()}",
            new { request.ExecutionEnvironment.Env, result.ExitCode });
    }
}
