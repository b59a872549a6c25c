/*
 * Assembles the container scan result inside a logging span. For each stage of each image, it sets
 * the stage's distribution and top layer id in place. It then adds one ContainerLayer per distinct
 * layer id, holding the parent id and the packages. The images themselves, with their updated
 * stages, are finally added to ImagePaths.
 */
using System.Collections.Generic;
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Docker.LayerDownloader;
using Peldera.SourceResolver.Docker.PackageExtractor;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Peldera.Logging.Apm.Extensions;

namespace Peldera.SourceResolver.Docker.ResultBuilder
{
    public sealed class ResultBuilderStep : IResultBuilderStep
    {
        private readonly IExtendedLogger _logger;

        public ResultBuilderStep(IExtendedLogger logger)
        {
            _logger = logger;
        }

        public ContainerResolutionResult BuildResult(IEnumerable<ResolvedDockerImage> resolvedDockerImages,
            IDictionary<string, IEnumerable<LayerNode>> layersPerStage,
            IDictionary<string, IEnumerable<SystemPackageDto>> packagesPerLayer,
            IDictionary<string, string> distributionsPerStage) =>
            _logger.CaptureSpan("ResultBuilderStep",
                () => Build(resolvedDockerImages, layersPerStage, packagesPerLayer, distributionsPerStage));

        private ContainerResolutionResult Build(IEnumerable<ResolvedDockerImage> resolvedDockerImages,
            IDictionary<string, IEnumerable<LayerNode>> layersPerStage,
            IDictionary<string, IEnumerable<SystemPackageDto>> packagesPerLayer,
            IDictionary<string, string> distributionsPerStage)
        {
            var containerResolutionResult = new ContainerResolutionResult();

            // Stages of all images are visited in image order, then in stage order.
            var containerStages = resolvedDockerImages.SelectMany(image => image.Stages);

            foreach (var containerStage in containerStages)
            {
                // A stage with no distribution entry gets an empty string.
                containerStage.Distribution = GetDistribution(containerStage, distributionsPerStage);
                containerStage.LayerId = GetLastLayerId(containerStage, layersPerStage);
                // Unlike GetLastLayerId, this indexer requires an entry for the stage key and
                // throws KeyNotFoundException without one.
                var layers = layersPerStage[containerStage.GetKey()];

                foreach (var layer in layers)
                {
                    // A layer shared by several stages or images is recorded once, from the first
                    // stage that lists it.
                    if (containerResolutionResult.Layers.ContainsKey(layer.LayerId))
                    {
                        continue;
                    }

                    // Every listed layer id must have an entry here, either freshly extracted or
                    // merged from the cache. The indexer throws otherwise.
                    var packages = packagesPerLayer[layer.LayerId];
                    var containerLayer = new ContainerLayer(layer.ParentLayerId, SystemPackageDto.ToPackage(packages));
                    containerResolutionResult.Layers.TryAdd(layer.LayerId, containerLayer);
                }
            }

            containerResolutionResult.ImagePaths.AddRange(resolvedDockerImages);

            return containerResolutionResult;
        }

        private static string GetDistribution(ContainerStage containerStage,
            IDictionary<string, string> distributionsPerStage)
        {
            if (distributionsPerStage.TryGetValue(containerStage.GetKey(), out var distribution))
            {
                return distribution;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the id of the last layer listed for the stage, which is the stage's top layer.
        /// For example, layers [l1, l2, l3] give "l3". A missing stage key or an empty layer list
        /// gives an empty string, and only the empty list logs a warning.
        /// </summary>
        private string GetLastLayerId(ContainerStage containerStage,
            IDictionary<string, IEnumerable<LayerNode>> layersPerStage)
        {
            var stageKey = containerStage.GetKey();
            if (!layersPerStage.TryGetValue(stageKey, out var layers))
            {
                return string.Empty;
            }

            var layerNode = layers.LastOrDefault();
            if (layerNode is not null)
            {
                return layerNode.LayerId;
            }

            _logger.Warning($"Could not find any layer for: {stageKey}");
            return string.Empty;
        }
    }
}
