/*
 * Maps package.json and package-lock.json files to the npm dependency type and to the resolver
 * registered under that name in NpmRegistrarModule; the pattern is built anew on each read.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Npm
{
    public class NpmResolutionConfiguration : IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new("package.json, package-lock.json");
        public DependencyType DependencyType => DependencyType.Npm;
        public string DependencyResolver => "NpmDependencyResolver";
    }
}
