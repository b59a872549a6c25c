/*
 * Pairs a request for Gradle's execution-environment info with a handler whose only work is to
 * give its base class the key "gradle" and the command "gradle --version".
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Gradle
{
    public sealed record GradleExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IExecutionEnvironmentInfoRequest;

    public sealed class GradleExecutionEnvironmentInfoRequestHandler : ExecutionEnvironmentInfoRequestHandler<GradleExecutionEnvironmentInfoRequest>
    {
        public GradleExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
            : base(commandExecutor, logger, "gradle", "gradle --version")
        {
        }
    }
}
