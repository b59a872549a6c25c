/*
 * Declares that Poetry handles pyproject.toml and poetry.lock, passed as one comma-joined pattern,
 * and names the resolver that handles them; each access to SupportedFilePatterns builds a new
 * pattern object.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Poetry;

public sealed class PoetryResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new(Constants.ManifestFileName + "," + Constants.LockFileName);

    public DependencyType DependencyType => DependencyType.Poetry;

    public string DependencyResolver => nameof(PoetryDependencyResolver);
}
