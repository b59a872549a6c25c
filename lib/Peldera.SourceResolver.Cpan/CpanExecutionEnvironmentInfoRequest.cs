/*
 * Pairs a request record that carries an execution environment with its MediatR handler. The base
 * class then runs cpan -v in that environment, in the project folder, and logs the trimmed output
 * with the exit code.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Cpan;

public sealed record CpanExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IExecutionEnvironmentInfoRequest;

/// <summary>
/// Logs the cpan version of an execution environment.
/// </summary>
public sealed class CpanExecutionEnvironmentInfoRequestHandler : ExecutionEnvironmentInfoRequestHandler<CpanExecutionEnvironmentInfoRequest>
{
    public CpanExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
        : base(commandExecutor, logger, "cpan", "cpan -v")
    {
    }
}
