using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Ivy
{
    public sealed record IvyExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IExecutionEnvironmentInfoRequest;

    /// <summary>
    /// Logs the Ant version of an execution environment, the tool IvyCommandExecutor runs
    /// Ivy with.
    /// </summary>
    public sealed class IvyExecutionEnvironmentInfoRequestHandler : ExecutionEnvironmentInfoRequestHandler<IvyExecutionEnvironmentInfoRequest>
    {
        public IvyExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
            : base(commandExecutor, logger, "ant", "ant -version")
        {
        }
    }
}
