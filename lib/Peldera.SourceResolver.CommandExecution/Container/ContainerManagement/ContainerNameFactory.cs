/*
 * Builds a container name from the environment's image pair and turns dots and underscores into
 * hyphens. For example, GradleJdk17 with release rel- gives rel-gradle-jdk17, and execution id 7
 * appends -7 without replacement.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;

public sealed class ContainerNameFactory : IContainerNameFactory
{
    public string GetContainerName(ExecutionEnvironment executionEnvironment, string releaseName = "", string internalExecutionId = "")
    {
        var (packageManager, version) = executionEnvironment.GetImage();
        var name = $"{releaseName}{packageManager}-{version}".Replace('.', '-').Replace('_', '-');
        return string.IsNullOrEmpty(internalExecutionId) ? name : $"{name}-{internalExecutionId}";
    }
}
