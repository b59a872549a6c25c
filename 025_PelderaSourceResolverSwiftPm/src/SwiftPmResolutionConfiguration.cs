/*
 * Declares Package.swift and Package.resolved files as SwiftPM inputs, handled by the resolver
 * registered under the name SwiftDependencyResolver.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.SwiftPm
{
    public class SwiftPmResolutionConfiguration : IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns =>
            new ScanFilePattern("Package.swift, Package.resolved");

        public DependencyType DependencyType => DependencyType.SwiftPm;

        public string DependencyResolver => "SwiftDependencyResolver";
    }
}
