using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Ivy
{
    public sealed record IvyExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IRequest;

    /// <summary>
    /// Logs the Ant version of an execution environment, the tool IvyCommandExecutor runs
    /// Ivy with.
    /// </summary>
    public sealed class IvyExecutionEnvironmentInfoRequestHandler : IRequestHandler<IvyExecutionEnvironmentInfoRequest>
    {
        private readonly ICommandExecutor _commandExecutor;
        private readonly IExtendedLogger _logger;

        public IvyExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
        {
            _commandExecutor = commandExecutor;
            _logger = logger;
        }

        public async Task Handle(IvyExecutionEnvironmentInfoRequest request, CancellationToken cancellationToken)
        {
            var result = await _commandExecutor.ExecuteCommand(
                new CommandRequest(null, "ant -version", request.ExecutionEnvironment));
            _logger.Info($"ant version in execution environment {request.ExecutionEnvironment.Key}: {result.Output.Trim()}",
                new { request.ExecutionEnvironment.Env, result.ExitCode });
        }
    }
}
