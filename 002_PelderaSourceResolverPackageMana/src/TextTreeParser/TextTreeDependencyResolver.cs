using System.Collections.Generic;
using System.Linq;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.PackageManagersDomain.TextTreeParser
{
    /// <summary>
    /// Turns the rows of a text dependency tree, in output order, into dependencies: a row's parent
    /// is the nearest row above it with a smaller Hierarchy, and the rows on the smallest Hierarchy
    /// are the direct dependencies. An ignored row is left out but still stands as a parent, so its
    /// rows below are linked to no other row.
    /// </summary>
    public static class TextTreeDependencyResolver<T> where T : ITextTreeRow
    {
        /// <summary>
        /// The dependencies in the first tree form: one per row that is not ignored, each with its
        /// children's ids.
        /// </summary>
        public static IReadOnlyCollection<ResolvedDependencyV1> ResolveTreeDependencies(IEnumerable<T> rows)
        {
            var dependencies = new List<ResolvedDependencyV1>();
            Walk<ResolvedDependencyV1>(rows, (row, isDirect) => row.ToResolvedDependency(isDirect), (parent, child) =>
            {
                parent?.AddChild(child.Id);
                dependencies.Add(child);
            });
            return dependencies;
        }

        /// <summary>
        /// Builds the tree in the service, as TextTreeDependencyResolverV2 does.
        /// </summary>
        public static DependencyResolutionResult ResolveTreeDependencies(IEnumerable<T> rows, IDependencyResolutionService dependencyResolutionService) =>
            TextTreeDependencyResolverV2<T>.ResolveTreeDependencies(rows, dependencyResolutionService);

        internal static void Walk<TDependency>(IEnumerable<T> rows, System.Func<T, bool, TDependency> create,
            System.Action<TDependency, TDependency> link) where TDependency : class
        {
            var rowList = rows?.ToList() ?? new List<T>();
            if (rowList.Count == 0)
            {
                return;
            }

            int topHierarchy = rowList.Min(row => row.Hierarchy);
            var ancestors = new Stack<(int hierarchy, TDependency dependency)>();
            foreach (var row in rowList)
            {
                while (ancestors.Count > 0 && ancestors.Peek().hierarchy >= row.Hierarchy)
                {
                    ancestors.Pop();
                }

                if (row.ShouldBeIgnored)
                {
                    ancestors.Push((row.Hierarchy, null));
                    continue;
                }

                var dependency = create(row, row.Hierarchy == topHierarchy);
                link(ancestors.Count > 0 ? ancestors.Peek().dependency : null, dependency);
                ancestors.Push((row.Hierarchy, dependency));
            }
        }
    }
}
