using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Npm
{
    public sealed record LernaExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IRequest;

    /// <summary>
    /// Logs the Lerna version of an execution environment, the command LernaService checks Lerna with.
    /// </summary>
    public sealed class LernaExecutionEnvironmentInfoRequestHandler : IRequestHandler<LernaExecutionEnvironmentInfoRequest>
    {
        private readonly ICommandExecutor _commandExecutor;
        private readonly IExtendedLogger _logger;

        public LernaExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
        {
            _commandExecutor = commandExecutor;
            _logger = logger;
        }

        public async Task Handle(LernaExecutionEnvironmentInfoRequest request, CancellationToken cancellationToken)
        {
            var result = await _commandExecutor.ExecuteCommand(
                new CommandRequest(null, "lerna -v", request.ExecutionEnvironment));
            _logger.Info($"lerna version in execution environment {request.ExecutionEnvironment.Key}: {result.Output.Trim()}",
                new { request.ExecutionEnvironment.Env, result.ExitCode });
        }
    }
}
