namespace Peldera.SourceResolver.Docker;

/// <summary>
/// The Docker options of the current resolution, or null when there are none.
/// </summary>
public interface IDockerResolveOptionsProvider
{
    DockerResolveOptions? GetDockerResolveOptions();
}
