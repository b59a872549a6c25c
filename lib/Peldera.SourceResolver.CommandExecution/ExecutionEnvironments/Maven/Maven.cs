/*
 * The MAVEN environment as one shared instance, with image maven:latest and a 1Gi memory request.
 */
namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Maven;

public sealed class Maven : ExecutionEnvironment
{
    public static readonly Maven Instance = new();

    private Maven()
        : base("MAVEN", memoryRequest: "1Gi")
    {
    }
}
