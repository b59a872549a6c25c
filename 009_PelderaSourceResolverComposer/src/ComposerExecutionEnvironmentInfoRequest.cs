using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Composer
{
    public sealed record ComposerExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IRequest;

    public sealed class ComposerExecutionEnvironmentInfoRequestHandler : IRequestHandler<ComposerExecutionEnvironmentInfoRequest>
    {
        private readonly ICommandExecutor _commandExecutor;
        private readonly IExtendedLogger _logger;

        public ComposerExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
        {
            _commandExecutor = commandExecutor;
            _logger = logger;
        }

        public async Task Handle(ComposerExecutionEnvironmentInfoRequest request, CancellationToken cancellationToken)
        {
            var result = await _commandExecutor.ExecuteCommand(
                new CommandRequest(null, "composer --version", request.ExecutionEnvironment));
            _logger.Info($"composer version in execution environment {request.ExecutionEnvironment.Key}: {result.Output.Trim()}",
                new { request.ExecutionEnvironment.Env, result.ExitCode });
        }
    }
}
