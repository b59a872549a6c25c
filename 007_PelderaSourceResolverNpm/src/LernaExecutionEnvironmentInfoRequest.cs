using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Npm
{
    public sealed record LernaExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IExecutionEnvironmentInfoRequest;

    /// <summary>
    /// Logs the Lerna version of an execution environment, the command LernaService checks Lerna with.
    /// </summary>
    public sealed class LernaExecutionEnvironmentInfoRequestHandler : ExecutionEnvironmentInfoRequestHandler<LernaExecutionEnvironmentInfoRequest>
    {
        public LernaExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
            : base(commandExecutor, logger, "lerna", "lerna -v")
        {
        }
    }
}
