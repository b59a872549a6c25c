/*
 * The GRADLE environment tagged Jdk8, one shared instance with image gradle:jdk8, requesting 1Gi
 * of memory.
 */
namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Gradle;

public sealed class GradleJdk8 : ExecutionEnvironment
{
    public static readonly GradleJdk8 Instance = new();

    private GradleJdk8()
        : base("GRADLE", "Jdk8", memoryRequest: "1Gi")
    {
    }
}
