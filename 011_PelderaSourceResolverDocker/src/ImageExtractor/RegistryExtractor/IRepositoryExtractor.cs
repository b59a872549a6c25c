using Peldera.SourceResolver.Docker.AuthorizationToken;

namespace Peldera.SourceResolver.Docker.ImageExtractor.RegistryExtractor;

/// <summary>
/// Recognises the images of one container registry.
/// </summary>
public interface IRepositoryExtractor
{
    /// <summary>
    /// Extractors with a higher priority are asked first.
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// The registry of the image as written in a FROM line, or null when it is not this registry's.
    /// </summary>
    ContainerRegistryInfoDto? GetContainerRegistry(string image);
}
