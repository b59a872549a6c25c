/*
 * The GRADLE environment tagged Jdk21, one shared instance with image gradle:jdk21, requesting 1Gi
 * of memory.
 */
namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Gradle;

public sealed class GradleJdk21 : ExecutionEnvironment
{
    public static readonly GradleJdk21 Instance = new();

    private GradleJdk21()
        : base("GRADLE", "Jdk21", memoryRequest: "1Gi")
    {
    }
}
