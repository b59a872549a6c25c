/*
 * Builds a lookup of the Maven multi-module structure found in one run's dependency resolution
 * results. Build first collects every module path declared by Maven results, then adds root
 * parents: results with no parent that declare modules but are not themselves listed as a module.
 * It keeps one result per module file and records each module's group:artifact:version string.
 * Unless binaryOnly is set, it also precomputes, per module file, the dependencies reachable from
 * that module without walking into other modules. After construction the graph is read-only and
 * answers module-path, module-GAV and subtree queries.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.DependenciesResolution.SbomGeneration;

internal sealed class MavenModuleGraph
{
    /// <summary>
    /// Set copy of ModulePaths so that IsModule is a hash lookup; it also collapses a path that
    /// several results list as a module.
    /// </summary>
    private readonly HashSet<string> _modulePathSet;
    /// <summary>
    /// Strings of the form group:artifact:version, one per module result that carries
    /// MavenModuleInfo.
    /// </summary>
    private readonly HashSet<string> _moduleGavs;
    /// <summary>
    /// Keyed by PackageManagerFile; stays empty when Build runs with binaryOnly.
    /// </summary>
    private readonly Dictionary<string, List<ResolvedDependency>> _moduleSubtreeDependencies;

    // Paths of all Maven module files, including the root parents.
    public IReadOnlyList<string> ModulePaths { get; }
    // Root parent POMs: they have no parent of their own and declare at least one module.
    public IReadOnlyCollection<DependencyResolutionResult> Roots { get; }
    // Maven module results keyed by their module file path.
    public IReadOnlyDictionary<string, DependencyResolutionResult> PomsByPath { get; }

    /// <summary>
    /// Roots arrives as a HashSet, so a root result appears once even if several results share its
    /// file path.
    /// </summary>
    private MavenModuleGraph(
        List<string> modulePaths,
        HashSet<DependencyResolutionResult> roots,
        Dictionary<string, DependencyResolutionResult> pomsByPath,
        HashSet<string> moduleGavs,
        Dictionary<string, List<ResolvedDependency>> moduleSubtreeDependencies)
    {
        ModulePaths = modulePaths;
        Roots = roots;
        PomsByPath = pomsByPath;
        _modulePathSet = new HashSet<string>(modulePaths);
        _moduleGavs = moduleGavs;
        _moduleSubtreeDependencies = moduleSubtreeDependencies;
    }

    public static MavenModuleGraph Build(IReadOnlyCollection<DependencyResolutionResult> dependencyResolutionResults, bool binaryOnly)
    {
        // May hold the same path more than once when several results declare the same module.
        var modules = dependencyResolutionResults
            .Where(result => result.ResolvingModuleType == ResolvingModuleType.Maven)
            .SelectMany(result => result.MavenModuleInfo is not null ? result.MavenModuleInfo.Modules : [])
            .ToList();

        // A parentless aggregator that another result already lists as a module is not a root, so
        // it is not added twice.
        var parents = dependencyResolutionResults
            .Where(result => result.ResolvingModuleType == ResolvingModuleType.Maven)
            .Where(result => result.MavenModuleInfo is { Parent: null, Modules: { Count: > 0 } })
            .Where(parent => !modules.Contains(parent.PackageManagerFile))
            .ToHashSet();
        modules.AddRange(parents.Select(parent => parent.PackageManagerFile));
        // When several Maven results share one file path, GroupBy plus First keeps only the first,
        // so PomsByPath has one entry per path.
        var mavenModulesDictionary = dependencyResolutionResults
            .Where(r => r.ResolvingModuleType == ResolvingModuleType.Maven && modules.Contains(r.PackageManagerFile))
            .GroupBy(r => r.PackageManagerFile)
            .ToDictionary(g => g.Key, g => g.First());

        var moduleGavs = BuildModulesByGav(mavenModulesDictionary);

        // With binaryOnly no subtree walk is done and SubtreeDependencies returns an empty list
        // for every module.
        var moduleSubtreeDependencies = binaryOnly
            ? new Dictionary<string, List<ResolvedDependency>>()
            : BuildModuleSubtreeDependencies(mavenModulesDictionary, moduleGavs);

        return new MavenModuleGraph(modules, parents, mavenModulesDictionary, moduleGavs, moduleSubtreeDependencies);
    }

    /// <summary>
    /// Breadth-first walk over the result's dependency graph, starting from its direct dependencies
    /// and lazily yielding each dependency once.
    /// </summary>
    private static IEnumerable<ResolvedDependency> GetModuleSubtreeDependencies(DependencyResolutionResult result, HashSet<string> modulesByGav)
    {
        var dependencies = result.GetDependencies();
        // ToDictionary throws if two dependencies share a NodeId, so each NodeId must be unique
        // within a result.
        var byNodeId = dependencies.ToDictionary(d => d.Id.NodeId);
        var visited = new HashSet<Guid>();
        var queue = new Queue<ResolvedDependency>();

        foreach (var direct in dependencies.Where(d => d.IsDirect))
        {
            if (visited.Add(direct.Id.NodeId))
                queue.Enqueue(direct);
        }

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // The dependency is yielded before the boundary check, so a module that another module
            // depends on is included, but its own children are not.
            yield return current;

            // Detach at module boundaries — this walk must not emit another module's descendants into the parent's component.
            if (modulesByGav.Contains(current.Id.ToString()))
                continue;

            foreach (var childId in current.GetChildren())
            {
                // A child is marked visited even when its NodeId has no entry in byNodeId, and
                // such children are skipped.
                if (visited.Add(childId.NodeId) && byNodeId.TryGetValue(childId.NodeId, out var child))
                    queue.Enqueue(child);
            }
        }
    }

    public bool IsModule(string packageManagerFile) => _modulePathSet.Contains(packageManagerFile);

    /// <summary>
    /// GAV test (group:artifact:version) — matches a ResolvedDependencyId whose name is "group:artifact".
    /// </summary>
    public bool IsModuleGav(ResolvedDependencyId id) => _moduleGavs.Contains(id.Name + ":" + id.Version);

    /// <summary>
    /// GAV test for ChildDependencyId — same convention as the ResolvedDependencyId overload.
    /// </summary>
    public bool IsModuleGav(ChildDependencyId id) => _moduleGavs.Contains(id.Name + ":" + id.Version);

    /// <summary>
    /// Returns the dependencies reachable from this module's direct dependencies without descending into other modules; empty when none were collected.
    /// </summary>
    public List<ResolvedDependency> SubtreeDependencies(DependencyResolutionResult result) => _moduleSubtreeDependencies.TryGetValue(result.PackageManagerFile, out var subtree) ? subtree : [];

    // `true` means this run has no Maven modules.
    public bool IsEmpty => ModulePaths.Count == 0;

    private static HashSet<string> BuildModulesByGav(Dictionary<string, DependencyResolutionResult> mavenModulesDictionary)
    {
        return mavenModulesDictionary
            .Where((module) => module.Value.MavenModuleInfo is not null)
            .Select((module) => $"{module.Value.MavenModuleInfo!.GroupId}:{module.Value.MavenModuleInfo!.ArtifactId}:{module.Value.MavenModuleInfo!.Version}")
            .ToHashSet();
    }


    private static Dictionary<string, List<ResolvedDependency>> BuildModuleSubtreeDependencies(Dictionary<string, DependencyResolutionResult> modulesDictionary, HashSet<string> modulesByGav) =>
        modulesDictionary.ToDictionary(entry => entry.Key, entry => GetModuleSubtreeDependencies(entry.Value, modulesByGav).ToList());
}
