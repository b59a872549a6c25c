namespace Peldera.SourceResolver.Docker
{
    /// <summary>
    /// Empty type whose only role is to name this assembly, for the assembly scan of DockerRegistrarModule.
    /// </summary>
    internal sealed class AssemblyAnchor
    {
    }
}
