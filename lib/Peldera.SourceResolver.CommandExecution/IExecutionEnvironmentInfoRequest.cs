using MediatR;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.CommandExecution;

/// <summary>
/// A request to log a package manager's version in an execution environment.
/// </summary>
public interface IExecutionEnvironmentInfoRequest : IRequest
{
    ExecutionEnvironment ExecutionEnvironment { get; }
}
