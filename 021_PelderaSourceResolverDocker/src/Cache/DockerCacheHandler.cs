/*
 * Reads and writes per-layer package and distribution results in a distributed cache, keyed by a
 * configured prefix followed by the layer hash. GetData queries the cache once for each layer hash
 * and returns only the hits, so anything missing from its result still needs work. PutData stores
 * one DockerCacheDto for each layer that has both packages and a distribution, and each entry
 * expires after the configured number of milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Peldera.SourceResolver.Docker.PackageExtractor;
using Peldera.Distributed.Cache;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Docker.Cache
{
    public sealed class DockerCacheHandler : IDockerCacheHandler
    {
        private readonly IDockerCacheConfiguration _dockerCacheConfiguration;
        private readonly IDistributedCacheProvider _cacheProvider;

        private readonly IExtendedLogger _logger;

        public DockerCacheHandler(
            [NotNull] IDockerCacheConfiguration dockerCacheConfiguration,
            [NotNull] IDistributedCacheProvider cacheProvider,
            [NotNull] IExtendedLogger logger)
        {
            _dockerCacheConfiguration = dockerCacheConfiguration;
            _cacheProvider = cacheProvider;
            _logger = logger;
        }

        public async Task<IDictionary<string, DockerCacheDto>> GetData(IEnumerable<string> allExistingLayers)
        {
            var dataFromCache = new Dictionary<string, DockerCacheDto>();

            foreach (var layerHash in allExistingLayers)
            {
                // With the default prefix, hash abc gives the key DOCKER_LAYER_DATA_abc. PutData
                // builds keys the same way, so the two methods must stay in step or nothing will
                // ever hit.
                var cacheKey = _dockerCacheConfiguration.DockerCacheKeyPrefix + layerHash;
                var cacheValue = await _cacheProvider.GetValue<DockerCacheDto>(cacheKey);

                // A null value counts as a miss, and the layer is left out of the result.
                if (cacheValue == null)
                {
                    continue;
                }

                _logger.Info($"Cache access (GET) for Docker with cache key {cacheKey} was successful.");
                // If a hash appears twice in the input, TryAdd keeps the first hit.
                dataFromCache.TryAdd(layerHash, cacheValue);
            }

            return dataFromCache;
        }

        public async Task PutData(
            IDictionary<string, IEnumerable<SystemPackageDto>> packages,
            IDictionary<string, string> distributions)
        {
            foreach (var (layerHash, distroPackages) in packages)
            {
                // A layer that has packages but no distribution entry is not cached.
                if (!distributions.TryGetValue(layerHash, out var distro))
                {
                    continue;
                }

                var itemToCache = new DockerCacheDto(distroPackages, distro);
                var cacheKey = _dockerCacheConfiguration.DockerCacheKeyPrefix + layerHash;

                var success = await _cacheProvider.PutValue(
                    cacheKey,
                    itemToCache,
                    TimeSpan.FromMilliseconds(_dockerCacheConfiguration.DockerCacheExpirationTime));

                // A failed put is neither logged nor retried, so that layer simply misses the
                // cache on the next run.
                if (success)
                {
                    _logger.Info($"Cache access (PUT) for Docker with cache key {cacheKey} was successful.");
                }
            }
        }
    }
}
