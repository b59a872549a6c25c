/*
 * Contract for the final step, which combines the resolved images, their layers per stage, the
 * packages per layer and a distribution per stage into one container resolution result.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Docker.LayerDownloader;
using Peldera.SourceResolver.Docker.PackageExtractor;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.ResultBuilder
{
    public interface IResultBuilderStep
    {
        ContainerResolutionResult BuildResult(
            IEnumerable<ResolvedDockerImage> resolvedDockerImages,
            IDictionary<string, IEnumerable<LayerNode>> layersPerStage,
            IDictionary<string, IEnumerable<SystemPackageDto>> packagesPerLayer,
            IDictionary<string, string> distributionsPerStage);
    }
}
