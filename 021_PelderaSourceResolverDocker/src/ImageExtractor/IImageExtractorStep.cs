/*
 * Contract for the step that resolves the given container files under a base directory into
 * images.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.ImageExtractor
{
    public interface IImageExtractorStep
    {
        IEnumerable<ResolvedDockerImage> ExtractImages(string baseDirectory, IEnumerable<string> containerFiles);
    }
}
