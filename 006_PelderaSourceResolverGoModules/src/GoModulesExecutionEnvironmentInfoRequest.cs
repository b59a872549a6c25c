using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.GoModules.CommandExecutor;

namespace Peldera.SourceResolver.GoModules
{
    public sealed record GoModulesExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IRequest;

    /// <summary>
    /// Logs the go version of an execution environment.
    /// </summary>
    public sealed class GoModulesExecutionEnvironmentInfoRequestHandler : IRequestHandler<GoModulesExecutionEnvironmentInfoRequest>
    {
        private readonly ICommandExecutor _commandExecutor;
        private readonly IExtendedLogger _logger;

        public GoModulesExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
        {
            _commandExecutor = commandExecutor;
            _logger = logger;
        }

        public async Task Handle(GoModulesExecutionEnvironmentInfoRequest request, CancellationToken cancellationToken)
        {
            var result = await _commandExecutor.ExecuteCommand(
                new CommandRequest(null, GoModulesCommandExecutor.VersionCommand, request.ExecutionEnvironment));
            _logger.Info($"go version in execution environment {request.ExecutionEnvironment.Key}: {result.Output.Trim()}",
                new { request.ExecutionEnvironment.Env, result.ExitCode });
        }
    }
}
