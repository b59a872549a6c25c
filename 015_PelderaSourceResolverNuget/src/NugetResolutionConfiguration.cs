/*
 * Routes files matching the NuGet manifest pattern, as manifest dependencies, to the resolver
 * registered as NugetDependencyResolver.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Nuget
{
    public class NugetResolutionConfiguration : IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => Constants.ManifestFilePattern;

        public DependencyType DependencyType => DependencyType.Manifest;
        public string DependencyResolver => "NugetDependencyResolver";
    }
}
