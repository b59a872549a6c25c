using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Maven
{
    public sealed record MavenExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IExecutionEnvironmentInfoRequest;

    /// <summary>
    /// Logs the Maven version of an execution environment, with the command MavenCommandExecutor
    /// checks the installation with.
    /// </summary>
    public sealed class MavenExecutionEnvironmentInfoRequestHandler : ExecutionEnvironmentInfoRequestHandler<MavenExecutionEnvironmentInfoRequest>
    {
        public MavenExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
            : base(commandExecutor, logger, "mvn", "mvn --version")
        {
        }
    }
}
