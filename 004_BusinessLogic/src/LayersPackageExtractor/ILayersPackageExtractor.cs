using Peldera.SourceResolver.Docker.Cache;
using Peldera.SourceResolver.Docker.LayerDownloader;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace BusinessLogic.LayersPackageExtractor
{
    public interface ILayersPackageExtractor
    {
        /// <summary>
        /// Builds the result of the images from their layers per stage, reading the packages and
        /// distribution of each layer that the cache data does not hold.
        /// </summary>
        Task<ContainerResolutionResult> GetPackagesByLayers(
            IDictionary<string, IEnumerable<LayerNode>> downloadedLayers,
            IDictionary<string, DockerCacheDto> dataFromCache,
            IList<ResolvedDockerImage> resolvedDockerImages);
    }
}
