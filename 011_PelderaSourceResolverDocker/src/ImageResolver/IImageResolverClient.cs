using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.ImageResolver;

/// <summary>
/// Resolves Dockerfiles, and the images the scan arguments list, by running ImageResolverCli.
/// </summary>
public interface IImageResolverClient
{
    Task<ContainerResolutionResult> ResolveDockerFiles(string baseDirectory, string scanId, string tenantId,
        IEnumerable<string> dockerFiles, IEnumerable<string>? settingsFiles = null);
}
