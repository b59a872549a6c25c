/*
 * Pairs the pip environment-info request with a handler that gives the shared base handler the
 * label "pip" and the command "pip3 -V", which prints the pip version.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Pip
{
    public sealed record PipExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IExecutionEnvironmentInfoRequest;

    public sealed class PipExecutionEnvironmentInfoRequestHandler : ExecutionEnvironmentInfoRequestHandler<PipExecutionEnvironmentInfoRequest>
    {
        public PipExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
            : base(commandExecutor, logger, "pip", "pip3 -V")
        {
        }
    }
}
