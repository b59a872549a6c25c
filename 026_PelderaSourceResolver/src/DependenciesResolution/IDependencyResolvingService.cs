/*
 * Declares the asynchronous step that resolves the dependencies for one manifest's resolving
 * configuration.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.DependenciesResolution
{
    public interface IDependencyResolvingService
    {
        Task<PackageManagerResolutionResults> ResolveDependenciesConfig(
            ManifestResolvingConfiguration config);
    }
}
