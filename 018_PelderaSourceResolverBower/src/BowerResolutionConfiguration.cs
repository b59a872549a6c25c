/*
 * Links bower.json files to the Bower resolver as production dependencies. The resolver name
 * matches the named registration in BowerRegistrarModule.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Bower
{
    public class BowerResolutionConfiguration : IResolutionConfiguration
    {
        /// <summary>
        /// A new pattern object is created on each read.
        /// </summary>
        public ScanFilePattern SupportedFilePatterns => new("bower.json");

        public DependencyType DependencyType => DependencyType.Production;

        public string DependencyResolver => DependencyResolverName.BowerDependencyResolver;
    }
}
