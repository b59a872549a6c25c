/*
 * Contract for the step that lists packages for each layer of every stage, skipping layers already
 * served from the cache.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Docker.LayerDownloader;

namespace Peldera.SourceResolver.Docker.PackageExtractor
{
    public interface IPackageExtractorStep
    {
        IDictionary<string, IEnumerable<SystemPackageDto>> ExtractPackages(
            IDictionary<string, IEnumerable<LayerNode>> layersPerStage,
            ICollection<string> layersFromCache);
    }
}
