/*
 * Routes files matching the legacy manifest file name, as manifest dependencies, to the resolver
 * registered under the name NugetLegacyDependencyResolver.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Nuget
{
    public class NugetLegacyResolutionConfiguration : IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern(Constants.LegacyManifestFileName);
        
        public DependencyType DependencyType => DependencyType.Manifest;
        public string DependencyResolver => "NugetLegacyDependencyResolver";
    }
}
