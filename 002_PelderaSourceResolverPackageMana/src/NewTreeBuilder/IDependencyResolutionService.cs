/*
 * Contract for building one dependency resolution result step by step. Its members reset the state
 * and add dependencies, parent-child links and potential private packages. Others set the manifest
 * file, module type, status and message. Two end methods, one per tree form, each produce a
 * DependencyResolutionResult and take optional direct and development ID lists.
 */
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder
{
    public interface IDependencyResolutionService
    {
        void ResetDependencyResolution();
        Guid AddDependency(ResolvedDependencyV2 dependency);
        /// <summary>
        /// Both parameters are optional, so production and development package lists can be passed
        /// separately.
        /// </summary>
        void AddPotentialPrivatePackage(
            IEnumerable<Package> potentialPrivateProd = null,
            IEnumerable<Package> potentialPrivateDev = null);
        void AddChildDependency(ResolvedDependencyV2 parentDependency, ResolvedDependencyV2 childDependency);
        bool ContainEquivalentOfDependency(ResolvedDependencyV2 dependency);
        DependencyResolverStatus GetDependencyResolverStatus();
        void SetPackageManagerFile(string packageManagerFile);
        void SetResolvingModuleType(ResolvingModuleType resolvingModuleType);
        void SetDependencyResolverStatus(DependencyResolverStatus dependencyResolverStatus);
        void SetMessage(string message);
        /// <summary>
        /// The predicate takes the base ResolvedDependency type, so the same test also applies to
        /// V2 instances.
        /// </summary>
        void MarkDependenciesAsDirect(Func<ResolvedDependency, bool> isDirectDependency);
        bool HasDependencies();
        DependencyResolutionResult EndDependencyResolution(IEnumerable<ResolvedDependencyId> dependencies = null, IEnumerable<ResolvedDependencyId> devDependencies = null);
        DependencyResolutionResult EndDependencyResolutionOldTree(IEnumerable<ResolvedDependencyId> dependencies = null, IEnumerable<ResolvedDependencyId> devDependencies = null);
    }
}
