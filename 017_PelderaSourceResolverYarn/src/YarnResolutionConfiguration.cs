/*
 * Ties Yarn scans to package.json and yarn.lock files and names the resolver, using the same name
 * YarnRegistrarModule gives YarnDependencyResolver; each access builds a new pattern.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Yarn
{
    public class YarnResolutionConfiguration : IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new("package.json, yarn.lock");
        public DependencyType DependencyType => DependencyType.Yarn;
        public string DependencyResolver => "YarnDependencyResolver";
    }
}
