/*
 * Adds one Composer tree node and its descendants to the resolution service as V2 nodes, taking
 * versions from the full package list and flagging packages missing from the production list as
 * development ones. Each node gets a fresh Guid, is added with AddDependency after its children,
 * and is then linked to each child that resolved. A node absent from the full list, or a childless
 * repeat of an id already recorded, returns null. Its parent still keeps the ChildDependencyId but
 * adds no AddChildDependency link for it. extractedDependencies is shared across calls and tracks
 * the ids already seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.SourceResolver.Composer.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.Infra;

namespace Peldera.SourceResolver.Composer.Services
{
    public sealed class ComposerDependenciesProvider : IComposerDependenciesProvider
    {
        public void ResolveDependency(
            ComposerDependency dependency,
            ComposerListResult composerAllList,
            ComposerListResult composerProdList,
            IDependencyResolutionService dependencyResolutionService,
            IDictionary<ResolvedDependencyId, ResolvedDependencyV2> extractedDependencies)
        {
            // The entry node is treated as direct through the default isDirect argument, and the
            // returned node is discarded.
            ExtractDependenciesRecursive(
                dependency,
                composerAllList,
                composerProdList,
                dependencyResolutionService,
                extractedDependencies);
        }

        private static ResolvedDependencyV2 ExtractDependenciesRecursive(
            ComposerDependency dependency,
            ComposerListResult composerAllList,
            ComposerListResult composerProdList,
            IDependencyResolutionService dependencyResolutionService, 
            IDictionary<ResolvedDependencyId, ResolvedDependencyV2> extractedDependencies,
            bool isDirect = true)
        {
            if (composerAllList.Dependencies.All(x => x.Name != dependency.Name))
            {
                return null;
            }
            
            var composerProject = composerAllList.Dependencies.First(x => x.Name == dependency.Name);

            var isDevelopment = composerProdList.Dependencies.FirstOrDefault(x => x.Name == dependency.Name) is null;

            var parent = ResolvedDependencyCreatorV2.CreateComposer(Guid.NewGuid(), dependency.Name, composerProject.Version, isDirect, isDevelopment);

            var children = new List<ResolvedDependencyV2>();
            
            foreach (var childDependency in dependency.Dependencies)
            {
                var exists = composerAllList.Dependencies.FirstOrDefault(x => x.Name == childDependency.Name);
                if (exists is not null)
                {
                    // The child id is recorded before recursion, whether or not the recursion
                    // later returns a node.
                    parent.Children.Add(new ChildDependencyId(childDependency.Name, exists.Version));
                    var resolvedChild = ExtractDependenciesRecursive(childDependency, composerAllList, composerProdList, dependencyResolutionService, extractedDependencies,false);
                    if (resolvedChild is not null)
                    {
                        children.Add(resolvedChild);
                    }
                }
            }

            // fix for duplicate entries
            if (extractedDependencies.ContainsKey(parent.Id) && dependency.Dependencies.None())
            {
                return null;
            }

            // The parent is added after its resolved children and before the links, so
            // AddChildDependency receives two nodes that have both already been added.
            dependencyResolutionService.AddDependency(parent);
            
            extractedDependencies[parent.Id] = parent;

            AddChildren(dependencyResolutionService, parent, children);

            return parent;
        }
        
        private static void AddChildren(IDependencyResolutionService dependencyResolutionService, ResolvedDependencyV2 parent, IEnumerable<ResolvedDependencyV2> children)
        {
            foreach (var child in children)
            {
                dependencyResolutionService.AddChildDependency(parent, child);
            }
        }
    }
}
