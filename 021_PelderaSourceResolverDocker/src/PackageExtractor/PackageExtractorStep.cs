/*
 * Extracts system packages for every layer of every stage, timed in a logging span, and returns
 * them keyed by layer id. Layers whose ids are in the cache set are skipped entirely, so their ids
 * are absent from the result. DockerDependencyResolver fills those ids in from the cache
 * afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Docker.LayerDownloader;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.Logging.Apm.Extensions;

namespace Peldera.SourceResolver.Docker.PackageExtractor
{
    public sealed class PackageExtractorStep : IPackageExtractorStep
    {
        private readonly IPackageExtractor _packageExtractor;
        private readonly IExtendedLogger _logger;

        public PackageExtractorStep(IPackageExtractor packageExtractor, IExtendedLogger logger)
        {
            _packageExtractor = packageExtractor;
            _logger = logger;
        }
        
        public IDictionary<string, IEnumerable<SystemPackageDto>> ExtractPackages(IDictionary<string, IEnumerable<LayerNode>> layersPerStage, ICollection<string> layersFromCache)
        {
            return _logger.CaptureSpan("PackageExtractorStep",
                () => Extract(layersPerStage, layersFromCache));
        }

        private IDictionary<string, IEnumerable<SystemPackageDto>> Extract(IDictionary<string, IEnumerable<LayerNode>> layersPerStage, ICollection<string> layersFromCache)
        {
            var packagesPerLayerId = new Dictionary<string, IEnumerable<SystemPackageDto>>();
            
            // Flattens all stages into one sequence of layers. A layer shared by several stages
            // appears once per stage.
            foreach (var layer in layersPerStage.Values.SelectMany(layers => layers))
            {
                var layerId = layer.LayerId;
                // Cached layers are left out of the result so that only new data is returned and
                // later written to the cache.
                if (layersFromCache.Contains(layerId))
                {
                    continue; // data already exist in cache
                }

                var packages = _packageExtractor.GetPackages(layer.LayerPath);
                // For a layer id seen again through another stage, extraction runs again but
                // TryAdd keeps the first package list.
                packagesPerLayerId.TryAdd(layerId, packages);

                _logger.Debug($"Found {packages.Count()} for layer {layerId}");
            }

            return packagesPerLayerId;
        }
    }
}
