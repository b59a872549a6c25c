/*
 * The GRADLE environment tagged Jdk17, one shared instance with image gradle:jdk17, requesting 1Gi
 * of memory.
 */
namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Gradle;

public sealed class GradleJdk17 : ExecutionEnvironment
{
    public static readonly GradleJdk17 Instance = new();

    private GradleJdk17()
        : base("GRADLE", "Jdk17", memoryRequest: "1Gi")
    {
    }
}
