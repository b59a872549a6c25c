/*
 * Contract that resolves one Dockerfile in a project directory into a resolved image.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.ImageExtractor
{
    public interface IImageExtractor
    {
        ResolvedDockerImage ResolveDockerFile(string projectDirectory, string dockerFile);
    }
}
