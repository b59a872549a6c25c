/*
 * Pairs the Composer environment-info request with a handler that gives the shared base handler
 * the label "composer" and the command "composer --version", which prints the installed Composer
 * version.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Composer
{
    public sealed record ComposerExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IExecutionEnvironmentInfoRequest;

    public sealed class ComposerExecutionEnvironmentInfoRequestHandler : ExecutionEnvironmentInfoRequestHandler<ComposerExecutionEnvironmentInfoRequest>
    {
        public ComposerExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
            : base(commandExecutor, logger, "composer", "composer --version")
        {
        }
    }
}
