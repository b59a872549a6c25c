/*
 * Contract for the step that finds a distribution for each layer, skipping cached layers, and then
 * one for each stage from that stage's last layer.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Docker.DistributionExtractor
{
    public interface IDistributionExtractorStep
    {
        IDictionary<string, string> ExtractDistributions(
            IDictionary<string, IEnumerable<LayerDownloader.LayerNode>> layersPerStage,
            ICollection<string> layersFromCache);

        /// <summary>
        /// The second dictionary is keyed by layer id.
        /// </summary>
        IDictionary<string, string> ExtractDistributionByImage(
            IDictionary<string, IEnumerable<LayerDownloader.LayerNode>> layersPerStage,
            IDictionary<string, string> distributionsForAllLayers);
    }
}
