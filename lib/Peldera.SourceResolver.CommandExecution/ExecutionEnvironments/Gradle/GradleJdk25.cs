/*
 * The GRADLE environment tagged Jdk25, one shared instance with image gradle:jdk25, requesting 1Gi
 * of memory.
 */
namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Gradle;

public sealed class GradleJdk25 : ExecutionEnvironment
{
    public static readonly GradleJdk25 Instance = new();

    private GradleJdk25()
        : base("GRADLE", "Jdk25", memoryRequest: "1Gi")
    {
    }
}
