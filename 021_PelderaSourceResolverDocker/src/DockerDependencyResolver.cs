/*
 * Finds the system packages and distribution of each image layer that container files produce. The
 * images are extracted first, then their layers are listed, and cached data is looked up by layer
 * id. The cached ids go to the download and extraction steps, so the package step skips those
 * layers. Freshly extracted data and cached data are merged with fresh values winning, and
 * distributions are mapped per stage. Only the fresh data is written back to the cache, and then
 * the result is built. All of this runs inside one logging span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Docker.Cache;
using Peldera.SourceResolver.Docker.DistributionExtractor;
using Peldera.SourceResolver.Docker.ImageExtractor;
using Peldera.SourceResolver.Docker.LayerDownloader;
using Peldera.SourceResolver.Docker.PackageExtractor;
using Peldera.SourceResolver.Docker.ResultBuilder;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Peldera.Infra;
using Peldera.Logging.Apm.Extensions;

namespace Peldera.SourceResolver.Docker
{
    public sealed class DockerDependencyResolver : IContainerResolver
    {
        private readonly IDistributionExtractorStep _distributionExtractorStep;
        private readonly IPackageExtractorStep _packageExtractorStep;
        private readonly IDockerCacheHandler _dockerCacheHandler;
        private readonly IImageExtractorStep _imageExtractorStep;
        private readonly IDownloadLayersStep _downloadLayersStep;
        private readonly IResultBuilderStep _resultBuilderStep;
        private readonly IExtendedLogger _logger;

        public DockerDependencyResolver(IImageExtractorStep imageExtractorStep, 
            IDownloadLayersStep downloadLayersStep,
            IPackageExtractorStep packageExtractorStep,
            IDistributionExtractorStep distributionExtractorStep, 
            IResultBuilderStep resultBuilderStep, 
            IDockerCacheHandler dockerCacheHandler, IExtendedLogger logger)
        {
            _distributionExtractorStep = distributionExtractorStep;
            _packageExtractorStep = packageExtractorStep;
            _imageExtractorStep = imageExtractorStep;
            _downloadLayersStep = downloadLayersStep;
            _dockerCacheHandler = dockerCacheHandler;
            _resultBuilderStep = resultBuilderStep;
            _logger = logger;
        }

        /// <summary>
        /// Wraps Resolve in a span named after the resolver, so the whole pipeline is timed as one
        /// unit.
        /// </summary>
        public Task<ContainerResolutionResult> ResolveContainers(string baseDirectory,
            ResolveOptions resolveOptions) => _logger.CaptureSpanAsync("DockerDependencyResolver", () => Resolve(baseDirectory, resolveOptions));

        private async Task<ContainerResolutionResult> Resolve(string baseDirectory, ResolveOptions resolveOptions)
        {
            // Only DockerResolveOptions carries the container file list. Any other options type is
            // logged as an error and yields an empty result instead of throwing.
            if (resolveOptions is not DockerResolveOptions dockerResolveOptions)
            {
                _logger.Error("resolveOptions is not DockerResolverOptions");
                return new ContainerResolutionResult();
            }
            
            var resolvedDockerImages = _imageExtractorStep.ExtractImages(baseDirectory, dockerResolveOptions.ContainerFiles);
            var layers = await _downloadLayersStep.GetLayersFromImages(resolvedDockerImages, baseDirectory);
            
            // The cache answer is keyed by layer id. Its key set is the set of "already known"
            // layers handed to every later step.
            var dataFromCache = await _dockerCacheHandler.GetData(layers);
            
            var layersFromCache = dataFromCache.Keys;
            
            foreach (var layerId in layersFromCache.EmptyIfNull()) _logger.Debug($"[CACHE] - Found layer: {layerId}");
            
            // The result maps each stage key to that stage's layer nodes. It is the layer tree
            // that extraction, distribution mapping and result building all walk.
            var downloadedLayers = await _downloadLayersStep.DownloadLayers(resolvedDockerImages, layersFromCache, baseDirectory);
            
            var systemPackageByLayerId = _packageExtractorStep.ExtractPackages(downloadedLayers, layersFromCache);
            var distributionsByLayerGroup = _distributionExtractorStep.ExtractDistributions(downloadedLayers, layersFromCache);
            
            // Unpacks the cache entries into two dictionaries shaped like the fresh extraction
            // results, so both kinds can go through the same merge.
            var systemPackagesFromCache = new Dictionary<string, IEnumerable<SystemPackageDto>>();
            var distributionsFromCache = new Dictionary<string, string>();
            
            foreach (var (layerId, dockerCacheDto) in dataFromCache)
            {
                systemPackagesFromCache.TryAdd(layerId, dockerCacheDto.Packages);
                distributionsFromCache.TryAdd(layerId, dockerCacheDto.Distribution);
            }

            // The fresh result is passed first, so it takes precedence. For example, if layer "a"
            // was just extracted with [x] and is also cached with [y], the merged value is [x].
            var allPackages = MergeDataFirstWins(systemPackageByLayerId, systemPackagesFromCache);
            var distributionsByLayer = MergeDataFirstWins(distributionsByLayerGroup, distributionsFromCache);
            // Layer distributions are regrouped into the stage-keyed form that the result builder
            // looks up by stage key.
            var distributionsByImage = _distributionExtractorStep.ExtractDistributionByImage(downloadedLayers, distributionsByLayer);
            
            // Only freshly extracted data is stored, so entries that came from the cache are not
            // written again. This runs before the result is built, so a failing write throws
            // before any result is returned.
            await _dockerCacheHandler.PutData(systemPackageByLayerId, distributionsByLayerGroup);
            return _resultBuilderStep.BuildResult(resolvedDockerImages, downloadedLayers, allPackages, distributionsByImage);
        }

        /// <summary>
        /// A null input is treated as empty. Concat puts every entry of first ahead of every entry
        /// of second, and ToLookup keeps that order within each key, so g.First() picks the first
        /// dictionary's value. Example: {a:1} and {a:2, b:3} give {a:1, b:3}. The new dictionary
        /// uses the default key comparer.
        /// </summary>
        private static IDictionary<TKey, TValue> MergeDataFirstWins<TKey, TValue>(IDictionary<TKey, TValue> first,
            IDictionary<TKey, TValue> second)
        {
            first ??= new Dictionary<TKey, TValue>();
            second ??= new Dictionary<TKey, TValue>();
            return first.Concat(second).ToLookup(x => x.Key, x => x.Value).ToDictionary(x => x.Key, g => g.First());
        }
    }
}
