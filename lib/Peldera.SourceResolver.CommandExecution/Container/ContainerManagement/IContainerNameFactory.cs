using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;

public interface IContainerNameFactory
{
    /// <summary>
    /// The name of the container of an environment: the release name, the package manager and
    /// its version, and the execution id when one is given.
    /// </summary>
    string GetContainerName(ExecutionEnvironment executionEnvironment, string releaseName = "", string internalExecutionId = "");
}
