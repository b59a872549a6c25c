/*
 * The GRADLE environment tagged Jdk11, one shared instance with image gradle:jdk11, requesting 1Gi
 * of memory.
 */
namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Gradle;

public sealed class GradleJdk11 : ExecutionEnvironment
{
    public static readonly GradleJdk11 Instance = new();

    private GradleJdk11()
        : base("GRADLE", "Jdk11", memoryRequest: "1Gi")
    {
    }
}
