/*
 * Tells the scan configuration that files matching the Maven manifest file name are Maven
 * dependencies and go to the resolver registered as MavenDependencyResolver.
 */
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Maven;

public sealed class MavenDependencyResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new(Constants.ManifestFileName);
    public DependencyType DependencyType => DependencyType.Maven;
    /// <summary>
    /// This string must match the name the registrar module gives the resolver, or the lookup by
    /// name finds nothing.
    /// </summary>
    public string DependencyResolver => nameof(MavenDependencyResolver);
}
