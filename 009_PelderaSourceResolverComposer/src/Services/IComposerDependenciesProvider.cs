/*
 * Contract for resolving one composer tree node against the full and production-only package
 * lists, reporting to the resolution service and to a map the caller shares across every top-level
 * node.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Composer.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Composer.Services
{
    public interface IComposerDependenciesProvider
    {
        void ResolveDependency(ComposerDependency dependency, ComposerListResult composerAllList, ComposerListResult composerProdList, IDependencyResolutionService dependencyResolutionService, IDictionary<ResolvedDependencyId, ResolvedDependencyV2> extractedDependencies);
    }
}
