/*
 * Ties build.sbt manifests to the Sbt dependency type and to the resolver registered by the name
 * SbtDependencyResolver; each read of SupportedFilePatterns creates a new pattern object.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Sbt;

public class SbtResolutionConfiguration : IResolutionConfiguration
{
    public const string ManifestFileName = "build.sbt";

    public ScanFilePattern SupportedFilePatterns => new ScanFilePattern(ManifestFileName);

    public DependencyType DependencyType => DependencyType.Sbt;

    public string DependencyResolver => nameof(SbtDependencyResolver);
}
