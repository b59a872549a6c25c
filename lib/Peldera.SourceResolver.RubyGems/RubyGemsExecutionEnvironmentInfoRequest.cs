/*
 * Asks an execution environment for its gem version. The record names the environment, and the
 * handler hands its base class the tool name "gem" and the command "gem --version".
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.RubyGems;

public sealed record RubyGemsExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IExecutionEnvironmentInfoRequest;

/// <summary>
/// Logs the gem version of an execution environment.
/// </summary>
public sealed class RubyGemsExecutionEnvironmentInfoRequestHandler : ExecutionEnvironmentInfoRequestHandler<RubyGemsExecutionEnvironmentInfoRequest>
{
    public RubyGemsExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
        : base(commandExecutor, logger, "gem", "gem --version")
    {
    }
}
