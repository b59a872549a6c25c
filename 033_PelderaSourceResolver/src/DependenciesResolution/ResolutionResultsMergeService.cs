/*
 * Merges two dependency resolution results that describe the same manifest path into the first
 * one. Each dependency is reduced to a combined hash of its identity, flags, extra data, target
 * frameworks and child names and versions. Appended dependencies with an unseen hash are added to
 * the earlier result. For an appended dependency whose hash matches, child references to its node
 * are repointed, in both lists, at the dependency already kept.
 */
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.DependenciesResolution;

public sealed class ResolutionResultsMergeService : IResolutionResultsMergeService
{
    private readonly IExtendedLogger _logger;

    public ResolutionResultsMergeService(IExtendedLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Mutates and returns previousResult. The lookup table is built once before the loop, so
    /// appended dependencies are matched only against the earlier result and not against each
    /// other.
    /// </summary>
    public DependencyResolutionResult MergeDependencyResolution(DependencyResolutionResult previousResult, DependencyResolutionResult resultsToAppend)
    {
        Dictionary<int, ResolvedDependency> previousResultHashcodeDependencies = GetDictionaryHashcodeDependency(previousResult.GetDependencies());
        foreach (var resolvedDependencyV1 in resultsToAppend.Dependencies)
        {
            int currentResultHashcode = GetHashCodeDependency(resolvedDependencyV1);

            if (!previousResultHashcodeDependencies.TryGetValue(currentResultHashcode, out ResolvedDependency? duplicatedDep))
            {
                previousResult.Dependencies.Add(resolvedDependencyV1);
            }
            else
            {
                var currentResultNodeId = resolvedDependencyV1.Id.NodeId;
                var previousResultDepId = duplicatedDep.Id;

                // Repointing both lists keeps parents in either result from referring to the
                // appended node, which is not added.
                UnifyDuplicatedIds(previousResult.Dependencies, previousResultDepId, currentResultNodeId);
                UnifyDuplicatedIds(resultsToAppend.Dependencies, previousResultDepId, currentResultNodeId);
            }
        }

        return previousResult;
    }

    private Dictionary<int, ResolvedDependency> GetDictionaryHashcodeDependency(IEnumerable<ResolvedDependency> dependencies)
    {
        var dict = new Dictionary<int, ResolvedDependency>();
        foreach (var dependency in dependencies)
        {
            try
            {
                // Dictionary.Add throws on a repeated hash. The catch keeps the first dependency
                // with that hash and logs a warning for the later one.
                dict.Add(GetHashCodeDependency(dependency), dependency);
            }
            catch (Exception ex)
            {
                _logger.Warning($"Dependency {dependency.Id.Name} can't be added to Dictionary.", ex, null);
            }
        }

        return dict;
    }

    /// <summary>
    /// Children contribute only name and version, in enumeration order, so the same children listed
    /// in another order give a different hash, and node ids are left out. HashCode values are
    /// seeded per process, so they are only compared within one run.
    /// </summary>
    private static int GetHashCodeDependency(ResolvedDependency dependency)
    {
        var hashCode = new HashCode();
        hashCode.Add(dependency.Id.Name);
        hashCode.Add(dependency.Id.Version);
        hashCode.Add(dependency.IsDirect);
        hashCode.Add(dependency.IsDevelopment);
        hashCode.Add(dependency.IsPluginDependency);
        hashCode.Add(dependency.IsTestDependency);
        hashCode.Add(dependency.ResolvingModuleType);
        hashCode.Add(dependency.AdditionalData);

        foreach (var child in dependency.GetChildren())
        {
            hashCode.Add(child.Name);
            hashCode.Add(child.Version);
        }
        
        foreach (var targetFramework in dependency.TargetFrameworks)
        {
            hashCode.Add(targetFramework);
        }

        return hashCode.ToHashCode();
    }

    /// <summary>
    /// In each dependency only the first child with the matching node id is replaced, because
    /// FindIndex stops at the first hit.
    /// </summary>
    private static void UnifyDuplicatedIds(List<ResolvedDependencyV1> dependencies, ResolvedDependencyId idReplacement, Guid nodeIdToReplace)
    {
        foreach (var linkedDependencyV1 in dependencies)
        {
            var index = linkedDependencyV1.Children.FindIndex(x => x.NodeId == nodeIdToReplace);
            
            if (index != -1)
            {
                linkedDependencyV1.Children[index] = idReplacement;
            }
        }
    }
}
