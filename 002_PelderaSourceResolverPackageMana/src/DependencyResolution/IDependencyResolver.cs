using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution
{
    /// <summary>
    /// Will build an in memory list of the dependencies found in the file under testing.
    /// Not implementing IDisposable as we pass a scope when calling it to utilize sub scoping and track operations.
    /// We are expecting that every DependencyResolver instance will be disposed of by the container.
    /// </summary>
    public interface IDependencyResolver
    {
        /// <summary>
        /// Both methods resolve one manifest file; they differ in argument order and in which tree
        /// they build.
        /// </summary>
        Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope);
        Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath);
    }
}
