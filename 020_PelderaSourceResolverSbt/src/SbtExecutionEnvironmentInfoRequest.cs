/*
 * Pairs an sbt execution-environment request with a handler that reuses the generic info handler,
 * supplying the tool name "sbt" and its version command.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Sbt
{
    public sealed record SbtExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IExecutionEnvironmentInfoRequest;

    public sealed class SbtExecutionEnvironmentInfoRequestHandler : ExecutionEnvironmentInfoRequestHandler<SbtExecutionEnvironmentInfoRequest>
    {
        /// <summary>
        /// sbt is asked with --script-version; the executor and logger pass through unchanged.
        /// </summary>
        public SbtExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
            : base(commandExecutor, logger, "sbt", "sbt --script-version")
        {
        }
    }
}
