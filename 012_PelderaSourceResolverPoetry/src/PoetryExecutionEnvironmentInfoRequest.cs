/*
 * Pairs a Poetry request for one execution environment's info with its handler, which passes the
 * shared base handler the command executor, the logger, the tool name "poetry" and the command
 * "poetry --version".
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Poetry;

public sealed record PoetryExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IExecutionEnvironmentInfoRequest;

public sealed class PoetryExecutionEnvironmentInfoRequestHandler : ExecutionEnvironmentInfoRequestHandler<PoetryExecutionEnvironmentInfoRequest>
{
    public PoetryExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
        : base(commandExecutor, logger, "poetry", "poetry --version")
    {
    }
}
