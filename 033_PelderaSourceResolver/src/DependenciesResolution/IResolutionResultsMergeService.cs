/*
 * Merges a current dependency resolution result into a previous one, which may be null.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.DependenciesResolution;

public interface IResolutionResultsMergeService
{
    public DependencyResolutionResult MergeDependencyResolution(DependencyResolutionResult? previousResult,
        DependencyResolutionResult currentResult);
}
