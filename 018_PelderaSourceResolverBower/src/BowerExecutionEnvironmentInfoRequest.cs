/*
 * Pairs a Bower execution-environment request with its handler, which reuses the generic info
 * handler and supplies only the tool name "bower" and the command "bower --version".
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Bower
{
    /// <summary>
    /// A record, so requests for the same environment compare equal by value.
    /// </summary>
    public sealed record BowerExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IExecutionEnvironmentInfoRequest;

    public sealed class BowerExecutionEnvironmentInfoRequestHandler : ExecutionEnvironmentInfoRequestHandler<BowerExecutionEnvironmentInfoRequest>
    {
        public BowerExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
            : base(commandExecutor, logger, "bower", "bower --version")
        {
        }
    }
}
