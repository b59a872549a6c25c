/*
 * Declares container scanning: files matching the Dockerfile pattern count as container
 * dependencies, resolved by the resolver registered under the name DockerDependencyResolver.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Docker
{
    public class DockerResolutionConfiguration : IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => Constants.ContainerScanFilePattern;
        public DependencyType DependencyType => DependencyType.Container;
        public string DependencyResolver => nameof(DockerDependencyResolver);
    }
}
