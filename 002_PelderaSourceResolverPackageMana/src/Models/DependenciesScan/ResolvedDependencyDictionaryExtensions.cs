using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    /// <summary>
    /// Keeps one entry per package name and version in a flat V1 dependency list.
    /// </summary>
    public static class ResolvedDependencyDictionaryExtensions
    {
        /// <summary>
        /// Adds the dependency, or merges it into the entry of the same name and version: the
        /// direct flag, the children and the target frameworks are joined. Its children are first
        /// pointed at the entries that stand for them, so every link names an id of the list.
        /// </summary>
        public static void AddOrMergeValue(this Dictionary<ResolvedDependencyId, ResolvedDependencyV1> dependencies,
            ResolvedDependencyV1 dependency)
        {
            dependency.Children = dependency.Children
                .Select(child => dependencies.Keys.FirstOrDefault(id => IsSamePackage(id, child)) ?? child)
                .Distinct()
                .ToList();

            var existing = dependencies.Values.FirstOrDefault(d => IsSamePackage(d.Id, dependency.Id));

            if (existing is null)
            {
                dependencies.Add(dependency.Id, dependency);
                return;
            }

            existing.IsDirect |= dependency.IsDirect;
            dependency.Children.ForEach(existing.AddChild);
            existing.TargetFrameworks.UnionWith(dependency.TargetFrameworks);
        }

        private static bool IsSamePackage(ResolvedDependencyId first, ResolvedDependencyId second) =>
            first.Name.Equals(second.Name, StringComparison.OrdinalIgnoreCase) && first.Version == second.Version;
    }
}
