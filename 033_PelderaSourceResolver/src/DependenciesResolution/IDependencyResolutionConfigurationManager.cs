/*
 * Supplies the file pattern that resolvers need. It also asynchronously builds a dependency
 * resolution configuration from relative file paths under a base directory.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.DependenciesResolution;

public interface IDependencyResolutionConfigurationManager
{
    ScanFilePattern GetAllResolverRequiredFilesPattern();
    Task<DependencyResolutionConfiguration> GenerateDependencyResolutionConfiguration(
        IReadOnlyCollection<string> relativeFilePaths, string baseDirectory);
}
