using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.AuthorizationToken;

/// <summary>
/// The registry that an image name points at, the image name within that registry and the
/// registry's host.
/// </summary>
public sealed class ContainerRegistryInfoDto
{
    public ContainerRegistry ContainerRegistry { get; }
    public string Image { get; }
    public string Host { get; }

    public ContainerRegistryInfoDto(ContainerRegistry containerRegistry, string image, string host)
    {
        ContainerRegistry = containerRegistry;
        Image = image;
        Host = host;
    }
}
