/*
 * Maps every image name, unchanged, to the Docker Hub registry host. Its priority is 0, below ECR
 * (2) and Microsoft (1), so ImageExtractor tries it last and it accepts any name the others
 * decline.
 */
using Peldera.SourceResolver.Docker.AuthorizationToken;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.ImageExtractor.RegistryExtractor;

/// <summary>
/// DockerContainerRegistryService
/// </summary>
public sealed class DockerExtractor : IRepositoryExtractor
{
    private const string Repository = "registry.hub.docker.com";

    /// <inheritdoc />
    public int Priority => 00;

    /// <inheritdoc />
    public ContainerRegistryInfoDto GetContainerRegistry(string image)
    {
        return new ContainerRegistryInfoDto(ContainerRegistry.DockerContainerRegistry, image, Repository);
    }
}
