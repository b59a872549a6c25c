/*
 * Declares two asynchronous ways to resolve the dependencies of one file, given as a path relative
 * to a base directory, using resolve options and a scan metadata collection scope.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution
{
    public interface IDependencyResolver
    {
        Task<DependencyResolutionResult> ResolveDependencies(string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions,
            IScanMetadataCollectionScope scope);

        /// <summary>
        /// Takes the same four inputs as ResolveDependencies in a different order, so positional
        /// arguments must be matched to this signature rather than copied from the other call.
        /// </summary>
        Task<DependencyResolutionResult> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string baseDirectory,
            string relativeFilePath);
    }
}
