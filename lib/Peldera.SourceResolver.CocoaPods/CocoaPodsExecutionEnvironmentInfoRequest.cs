/*
 * Pairs a request record that carries an execution environment with its MediatR handler. The base
 * class then runs pod --version in that environment, in the project folder, and logs the trimmed
 * output with the exit code.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.CocoaPods;

public sealed record CocoaPodsExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IExecutionEnvironmentInfoRequest;

/// <summary>
/// Logs the pod version of an execution environment.
/// </summary>
public sealed class CocoaPodsExecutionEnvironmentInfoRequestHandler : ExecutionEnvironmentInfoRequestHandler<CocoaPodsExecutionEnvironmentInfoRequest>
{
    public CocoaPodsExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
        : base(commandExecutor, logger, "pod", "pod --version")
    {
    }
}
