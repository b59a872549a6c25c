/*
 * Combines package and distribution data extracted from downloaded image layers with data already
 * cached per layer, then builds the container scan result. Both extractor steps receive the
 * downloaded layers together with the ids of the cached layers. Cached entries are copied into
 * plain dictionaries and merged behind the fresh data, so a layer id present in both keeps the
 * freshly extracted value. Only the freshly extracted data is written back to the cache, before
 * the result builder combines images, layers, merged packages and per-image distributions.
 */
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

        public async Task<ContainerResolutionResult> GetPackagesByLayers(
            IDictionary<string, IEnumerable<LayerNode>> downloadedLayers,
            IDictionary<string, DockerCacheDto> dataFromCache,
            IList<ResolvedDockerImage> resolvedDockerImages)
        {
            // The cached layer ids are handed to both extractor steps.
            var layersFromCache = dataFromCache.Keys;
            var packagesByLayerId = _packageExtractorStep.ExtractPackages(downloadedLayers, layersFromCache);
            var distributionsByLayerId = _distributionExtractorStep.ExtractDistributions(downloadedLayers, layersFromCache);

            // process data from the cache
            var packagesFromCache = new Dictionary<string, IEnumerable<SystemPackageDto>>();
            var distributionsFromCache = new Dictionary<string, string>();

            // The keys of dataFromCache are unique, so each TryAdd here adds its entry.
            foreach (var (layerId, dockerCacheDto) in dataFromCache)
            {
                packagesFromCache.TryAdd(layerId, dockerCacheDto.Packages);
                distributionsFromCache.TryAdd(layerId, dockerCacheDto.Distribution);
            }

            // Fresh data wins over cache for the same layer id. For example, fresh {L1: [a]} with
            // cache {L1: [b], L2: [c]} gives {L1: [a], L2: [c]}.
            var allPackages = MergeDataFirstWins(packagesByLayerId, packagesFromCache);
            var allDistribution = MergeDataFirstWins(distributionsByLayerId, distributionsFromCache);

            // The merged distributions are passed here, so cached layers also count when each
            // image's distribution is worked out.
            var distributionsByImage = _distributionExtractorStep.ExtractDistributionByImage(downloadedLayers, allDistribution);

            // Only the newly extracted maps are stored, so cached values are not written again.
            await _dockerCacheHandler.PutData(packagesByLayerId, distributionsByLayerId);

            return _resultBuilderStep.BuildResult(resolvedDockerImages, downloadedLayers, allPackages, distributionsByImage);
        }

        /// <summary>
        /// Nulls count as empty dictionaries. Concat keeps the entries of first ahead of those of
        /// second, so within each lookup group the value from first comes first, and First() keeps
        /// it.
        /// </summary>
        private static IDictionary<TKey, TValue> MergeDataFirstWins<TKey, TValue>(IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second)
        {
            first ??= new Dictionary<TKey, TValue>();
            second ??= new Dictionary<TKey, TValue>();

            return first.Concat(second)
                .ToLookup(x => x.Key, x => x.Value)
                .ToDictionary(x => x.Key, g => g.First());
        }
    }
}
