using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.PackageManagersDomain.TextTreeParser
{
    /// <summary>
    /// The rows of a text dependency tree into the service's dependency graph, with the parent and
    /// direct rules of TextTreeDependencyResolver.
    /// </summary>
    public static class TextTreeDependencyResolverV2<T> where T : ITextTreeRow
    {
        /// <summary>
        /// Adds each row that is not ignored to the service, as a child of its parent row, and
        /// returns the service's result as it stands.
        /// </summary>
        public static DependencyResolutionResult ResolveTreeDependencies(IEnumerable<T> rows, IDependencyResolutionService dependencyResolutionService)
        {
            TextTreeDependencyResolver<T>.Walk<ResolvedDependencyV2>(rows, (row, isDirect) => row.ToResolvedDependencyV2(isDirect), (parent, child) =>
            {
                dependencyResolutionService.AddDependency(child);
                if (parent != null)
                {
                    dependencyResolutionService.AddChildDependency(parent, child);
                }
            });
            return dependencyResolutionService.EndDependencyResolution();
        }
    }
}
