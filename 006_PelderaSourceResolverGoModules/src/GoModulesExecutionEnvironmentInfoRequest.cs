/*
 * Pairs a request record, which only carries the execution environment, with a handler whose whole
 * job is to give the generic base handler the tool name "go" and the version command defined on
 * GoModulesCommandExecutor.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.GoModules.CommandExecutor;

namespace Peldera.SourceResolver.GoModules
{
    /// <summary>
    /// As a record, two requests for the same execution environment compare equal by value.
    /// </summary>
    public sealed record GoModulesExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IExecutionEnvironmentInfoRequest;

    /// <summary>
    /// Logs the go version of an execution environment.
    /// </summary>
    public sealed class GoModulesExecutionEnvironmentInfoRequestHandler : ExecutionEnvironmentInfoRequestHandler<GoModulesExecutionEnvironmentInfoRequest>
    {
        public GoModulesExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
            : base(commandExecutor, logger, "go", GoModulesCommandExecutor.VersionCommand)
        {
        }
    }
}
