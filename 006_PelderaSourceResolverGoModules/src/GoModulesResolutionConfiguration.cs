/*
 * Declares that go.mod and go.sum files belong to the GoModules dependency type and names the
 * resolver by its class name, the same key the registrar module registers it under.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.GoModules
{
    public class GoModulesResolutionConfiguration : IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new("go.mod,go.sum");
        public DependencyType DependencyType => DependencyType.GoModules;
        public string DependencyResolver => nameof(GoModulesDependencyResolver);
    }
}
