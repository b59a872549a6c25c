using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Pip
{
    public sealed record PipExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IRequest;

    public sealed class PipExecutionEnvironmentInfoRequestHandler : IRequestHandler<PipExecutionEnvironmentInfoRequest>
    {
        private readonly ICommandExecutor _commandExecutor;
        private readonly IExtendedLogger _logger;

        public PipExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
        {
            _commandExecutor = commandExecutor;
            _logger = logger;
        }

        public async Task Handle(PipExecutionEnvironmentInfoRequest request, CancellationToken cancellationToken)
        {
            var result = await _commandExecutor.ExecuteCommand(
                new CommandRequest(null, "pip3 -V", request.ExecutionEnvironment));
            _logger.Info($"pip version in execution environment {request.ExecutionEnvironment.Key}: {result.Output.Trim()}",
                new { request.ExecutionEnvironment.Env, result.ExitCode });
        }
    }
}
