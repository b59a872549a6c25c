/*
 * Maps layers to distribution strings, then stages to distribution strings. ExtractDistributions
 * walks every layer of every stage, skips layers whose data came from the cache, and asks the
 * distribution extractor about the rest, all inside a logger span. ExtractDistributionByImage then
 * takes each stage's last layer and looks up its distribution. The dictionary passed to it must
 * therefore hold entries for those layers, including layers that were served from the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Peldera.Infra;
using NotNullAttribute = JetBrains.Annotations.NotNullAttribute;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;

namespace Peldera.SourceResolver.Docker.DistributionExtractor
{
    public sealed class DistributionExtractorStep : IDistributionExtractorStep
    {
        private readonly IDistributionExtractor _distributionExtractor;
        private readonly IExtendedLogger _logger;

        public DistributionExtractorStep(
            [NotNull] IDistributionExtractor distributionExtractor,
            [NotNull] IExtendedLogger logger)
        {
            _distributionExtractor = distributionExtractor;
            _logger = logger;
        }

        /// <summary>
        /// Runs Extract inside a logger span named DistributionExtractorStep, of type CustomSpan.
        /// </summary>
        public IDictionary<string, string> ExtractDistributions(
            IDictionary<string, IEnumerable<LayerDownloader.LayerNode>> layersPerStage,
            ICollection<string> layersFromCache) => _logger.CaptureSpan(
                "DistributionExtractorStep",
                () => Extract(layersPerStage, layersFromCache),
                "CustomSpan");


        private IDictionary<string, string> Extract(
            IDictionary<string, IEnumerable<LayerDownloader.LayerNode>> layersPerStage,
            ICollection<string> layersFromCache)
        {
            var distributionsPerLayers = new Dictionary<string, string>();
            foreach (var (containerStage, layerNodes) in layersPerStage)
            {
                // A stage with no layers only logs a warning and adds nothing to the result.
                if (layerNodes.IsNullOrEmpty())
                {
                    _logger.Warning($"Could not find any layer for: {containerStage}");
                    continue;
                }

                foreach (var layerNode in layerNodes)
                {
                    // Cached layers are skipped, so the result covers only layers that were not
                    // served from the cache.
                    if (layersFromCache.Contains(layerNode.LayerId))
                        continue;

                    var distribution = _distributionExtractor.GetDistribution(layerNode.LayerPath);
                    // A layer shared by several stages is extracted again each time it appears,
                    // but TryAdd keeps the first result. The value can be an empty string when no
                    // parser succeeded.
                    distributionsPerLayers.TryAdd(layerNode.LayerId, distribution);
                    _logger.Debug($"Found {distribution} for layer {layerNode.LayerId}");
                }
            }

            return distributionsPerLayers;
        }

        public IDictionary<string, string> ExtractDistributionByImage(
            IDictionary<string, IEnumerable<LayerDownloader.LayerNode>> layersPerStage,
            IDictionary<string, string> distributionsForAllLayers)
        {
            var distributionsPerStage = new Dictionary<string, string>();
            foreach (var (containerStage, layerNodes) in layersPerStage)
            {
                // Only the stage's last layer is consulted. A stage with no layers is left out of
                // the result.
                var lastLayer = layerNodes.LastOrDefault();
                if (lastLayer == null) continue;
                // The indexer throws KeyNotFoundException if the last layer has no entry in
                // distributionsForAllLayers.
                var distribution = distributionsForAllLayers[lastLayer.LayerId];
                distributionsPerStage.TryAdd(containerStage, distributionsForAllLayers[lastLayer.LayerId]);
                _logger.Debug($"Found {distribution} for stage {containerStage}");
            }
            return distributionsPerStage;
        }
    }
}
