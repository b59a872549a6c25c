/*
 * Declares calls for building one dependency resolution. Some calls add dependencies and
 * parent-child links. Setters record status, package manager file, module type and message, and a
 * query reads the status back. Two end methods each produce a DependencyResolutionResult, one of
 * them named for the old tree.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using System;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder
{
    public interface IDependencyResolutionService
    {
        void ResetDependencyResolution();
        /// <summary>
        /// Returns a Guid for each dependency that is added.
        /// </summary>
        Guid AddDependency(ResolvedDependencyV2 dependency);
        void AddChildDependency(ResolvedDependencyV2 parentDependency, ResolvedDependencyV2 childDependency);
        bool ContainEquivalentOfDependency(ResolvedDependencyV2 dependency);
        DependencyResolverStatus GetDependencyResolverStatus();
        void SetPackageManagerFile(string packageManagerFile);
        void SetResolvingModuleType(ResolvingModuleType resolvingModuleType);
        void SetDependencyResolverStatus(DependencyResolverStatus dependencyResolverStatus);
        void SetMessage(string message);
        DependencyResolutionResult EndDependencyResolution();
        DependencyResolutionResult EndDependencyResolutionOldTree();
        /// <summary>
        /// The predicate works on ResolvedDependency, not on the ResolvedDependencyV2 type that the
        /// add methods take.
        /// </summary>
        void MarkDependenciesAsDirect(Func<ResolvedDependency, bool> isDirectDependency);
    }
}
