/*
 * Asynchronously resolves dependencies for a single manifest resolving configuration.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.DependenciesResolution;

public interface IDependencyResolvingService
{
    Task<PackageManagerResolutionResults> ResolveDependenciesConfig(ManifestResolvingConfiguration config);
}
