using Peldera.SourceResolver.Docker.Cache;
using Peldera.SourceResolver.Docker.DistributionExtractor;
using Peldera.SourceResolver.Docker.LayerDownloader;
using Peldera.SourceResolver.Docker.PackageExtractor;
using Peldera.SourceResolver.Docker.ResultBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace BusinessLogic.LayersPackageExtractor
{
    public class LayersPackageExtractor : ILayersPackageExtractor
    {
        private readonly IPackageExtractorStep _packageExtractorStep;
        private readonly IDistributionExtractorStep _distributionExtractorStep;
        private readonly IDockerCacheHandler _dockerCacheHandler;
        private readonly IResultBuilderStep _resultBuilderStep;

        public LayersPackageExtractor(
            IPackageExtractorStep packageExtractorStep,
            IDistributionExtractorStep distributionExtractorStep,
            IDockerCacheHandler dockerCacheHandler,
            IResultBuilderStep resultBuilderStep)
        {
            _packageExtractorStep = packageExtractorStep;
            _distributionExtractorStep = distributionExtractorStep;
            _dockerCacheHandler = dockerCacheHandler;
            _resultBuilderStep = resultBuilderStep;
        }

        /// <summary>
        /// Extracts packages and distributions only for the images listed as keys of dataFromCache.
        /// Fresh results win over cached ones for the same image, and only the fresh results are
        /// written back to the cache.
        /// </summary>
        public async Task<ContainerResolutionResult> GetPackagesByLayers(
            IDictionary<string, IEnumerable<LayerNode>> downloadedLayers,
            IDictionary<string, DockerCacheDto> dataFromCache,
            IList<ResolvedDockerImage> resolvedDockerImages)
        {
            var downloadedImagesWithoutCache = dataFromCache.Keys;
            var packagesByDockerImage = _packageExtractorStep.ExtractPackages(downloadedLayers, downloadedImagesWithoutCache);
            var distributionsByDockerImage = _distributionExtractorStep.ExtractDistributions(downloadedLayers, downloadedImagesWithoutCache);

            // process data from the cache
            var packagesByDockerImageFromCache = new Dictionary<string, IEnumerable<SystemPackageDto>>();
            var distributionsByDockerImageFromCache = new Dictionary<string, string>();

            foreach (var (copiedDockerImage, cache) in dataFromCache)
            {
                // TryAdd keeps the first value seen, so duplicate keys do not throw.
                packagesByDockerImageFromCache.TryAdd(copiedDockerImage, cache.Packages);
                distributionsByDockerImageFromCache.TryAdd(copiedDockerImage, cache.Distribution);
            }

            var allPackages = MergeDataFirstWins(packagesByDockerImage, packagesByDockerImageFromCache);
            var allDistribution = MergeDataFirstWins(distributionsByDockerImage, distributionsByDockerImageFromCache);

            var distributionsByImage = _distributionExtractorStep.ExtractDistributionByImage(downloadedLayers, allDistribution);

            await _dockerCacheHandler.PutData(packagesByDockerImage, distributionsByDockerImage);

            var result = _resultBuilderStep.BuildResult(resolvedDockerImages, downloadedLayers, allPackages, distributionsByImage);
            return result;
        }

        /// <summary>
        /// Merges two dictionaries, keeping the first dictionary's value when both have the same
        /// key. A null argument is treated as empty.
        /// </summary>
        private static IDictionary<TKey, TValue> MergeDataFirstWins<TKey, TValue>(IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second)
        {
            first ??= new Dictionary<TKey, TValue>();
            second ??= new Dictionary<TKey, TValue>();

            var dict = first.Concat(second)
                .ToLookup(x => x.Key, x => x.Value);
            var result = dict.ToDictionary(x => x.Key, g => g.First());
            return result;
        }
    }
}
