using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Yarn
{
    public sealed record YarnExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IExecutionEnvironmentInfoRequest;

    /// <summary>
    /// Logs the Yarn version of an execution environment, the command YarnService checks Yarn with.
    /// </summary>
    public sealed class YarnExecutionEnvironmentInfoRequestHandler : ExecutionEnvironmentInfoRequestHandler<YarnExecutionEnvironmentInfoRequest>
    {
        public YarnExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
            : base(commandExecutor, logger, "yarn", "yarn --version")
        {
        }
    }
}
