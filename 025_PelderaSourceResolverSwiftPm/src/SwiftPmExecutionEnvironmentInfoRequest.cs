/*
 * Pairs a Swift Package Manager execution-environment request with a handler built on the generic
 * info handler.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.SwiftPm
{
    /// <summary>
    /// Carries only the environment; as a record it compares by value.
    /// </summary>
    public sealed record SwiftPmExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IExecutionEnvironmentInfoRequest;

    /// <summary>
    /// Logs the Swift Package Manager version of an execution environment.
    /// </summary>
    public sealed class SwiftPmExecutionEnvironmentInfoRequestHandler : ExecutionEnvironmentInfoRequestHandler<SwiftPmExecutionEnvironmentInfoRequest>
    {
        /// <summary>
        /// The tool name is the two-word "swift package", and its version command is "swift package
        /// --version".
        /// </summary>
        public SwiftPmExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
            : base(commandExecutor, logger, "swift package", "swift package --version")
        {
        }
    }
}
