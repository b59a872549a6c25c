using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace BusinessLogic;

public interface IImageResolver
{
    /// <summary>
    /// Reads the base images of each Dockerfile (paths relative to basePath), fetches their layers
    /// from the registry and returns the packages and distribution of each layer and stage. The
    /// settings files (relative to basePath) give build argument values; the proxy, when set, is used
    /// for the registry requests.
    /// </summary>
    Task<ContainerResolutionResult> ResolveDockerFilesAsync(string basePath,
        IEnumerable<string> dockerFilesRelativePaths,
        IEnumerable<string> settingsFilesRelativePaths,
        Proxy? proxySettings);
}
