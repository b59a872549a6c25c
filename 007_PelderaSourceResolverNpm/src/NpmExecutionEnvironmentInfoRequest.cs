using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Npm
{
    public sealed record NpmExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IExecutionEnvironmentInfoRequest;

    /// <summary>
    /// Logs the npm version of an execution environment, the command NpmService checks npm with.
    /// </summary>
    public sealed class NpmExecutionEnvironmentInfoRequestHandler : ExecutionEnvironmentInfoRequestHandler<NpmExecutionEnvironmentInfoRequest>
    {
        public NpmExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
            : base(commandExecutor, logger, "npm", "npm --version")
        {
        }
    }
}
