/*
 * Marks files named Constants.ManifestFileName as Carthage manifests and routes them to the
 * resolver registered as CarthageDependencyResolver, the key CarthageRegistrarModule uses.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Carthage
{
    public class CarthageResolutionConfiguration: IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern(Constants.ManifestFileName);
        public DependencyType DependencyType => DependencyType.CARTHAGE;
        public string DependencyResolver => nameof(CarthageDependencyResolver);
    }
}
