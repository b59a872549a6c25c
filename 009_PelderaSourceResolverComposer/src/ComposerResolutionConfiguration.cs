/*
 * Describes Composer scans: the listed file names are matched, and DependencyResolver returns the
 * same name the registrar module gives ComposerDependencyResolver, which links this configuration
 * to that resolver.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Composer
{
    public class ComposerResolutionConfiguration : IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern("composer.json, composer.lock");
        public DependencyType DependencyType => DependencyType.Composer;
        public string DependencyResolver => nameof(ComposerDependencyResolver);
    }
}
