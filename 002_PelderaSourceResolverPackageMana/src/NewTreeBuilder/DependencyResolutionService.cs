/*
 * Collects dependencies reported by a package-manager resolver into a graph, then emits them
 * either as a path tree (V2 result) or as a flat list with child ids (V1 result). Each dependency
 * is keyed by a hash from a comparer that ignores the node id. That hash maps to an internal Guid,
 * so equivalent dependencies reported with different caller node ids collapse onto one node.
 * AddDependency, AddChildDependency and MarkDependenciesAsDirect fill the shared dictionaries, the
 * setters record metadata copied into every result, and one of the End methods then reads it all.
 * ResetDependencyResolution, which the constructor also runs, recreates every collection so one
 * instance can serve several resolutions.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

public sealed class DependencyResolutionService : IDependencyResolutionService
{
    private readonly ICustomFeatureFlagsEvaluator _featureFlagsEvaluator;

    private readonly IExtendedLogger _logger;

    private string? _packageManagerFile;

    private ResolvingModuleType _resolvingModuleType;

    private DependencyResolverStatus _dependencyResolverStatus;

    private string? _message;

    /// <summary>
    /// Graph keyed by internal Guid, holding name, version, direct flag and child Guids; every
    /// dependency stored by AddDependency gets an entry, and AddChildDependency adds entries for
    /// children that are never stored in the set.
    /// </summary>
    private Dictionary<Guid, DependenciesInformation>? _dependenciesInfos;

    /// <summary>
    /// Stored clones whose NodeId is the internal Guid; the End methods only produce output when at
    /// least one of them is direct.
    /// </summary>
    private HashSet<ResolvedDependencyV2>? _resolvedDependencies;

    /// <summary>
    /// Maps a caller-supplied NodeId to a comparer hash, so a later dependency carrying the same
    /// caller NodeId resolves to the same internal Guid through GetInternalGuid.
    /// </summary>
    private Dictionary<Guid, int>? _convertedGuids;

    /// <summary>
    /// Maps a comparer hash to an internal Guid; this lookup is what makes dependencies that differ
    /// only in NodeId share one node.
    /// </summary>
    private Dictionary<int, Guid>? _internalGuids;

    private ResolvedDependencyComparerWithoutNodeId? _dependenciesComparer;

    /// <summary>
    /// Without a feature-flags evaluator no potential private package is added.
    /// </summary>
    public DependencyResolutionService()
        : this(null, null)
    {
    }

    public DependencyResolutionService(ICustomFeatureFlagsEvaluator featureFlagsEvaluator,
        IExtendedLogger logger)
    {
        _featureFlagsEvaluator = featureFlagsEvaluator;
        _logger = logger;
        // InitProperties creates every collection; the other methods dereference them without null
        // checks.
        InitProperties();
    }

    public void ResetDependencyResolution()
    {
        InitProperties();
    }

    /// <summary>
    /// Flags matching stored dependencies and their graph entries as direct; the info lookup cannot
    /// miss because AddDependency creates an entry for each stored dependency, and the hash
    /// registration is a TryAdd, so an existing mapping is kept.
    /// </summary>
    public void MarkDependenciesAsDirect(Func<ResolvedDependency, bool> isDirectDependency)
    {
        var resolvedDependencies  =
            _resolvedDependencies.Where(resolvedDependency => isDirectDependency(resolvedDependency));
        foreach (var resolvedDependency in resolvedDependencies)
        {
            resolvedDependency.IsDirect = true;
            _dependenciesInfos[resolvedDependency.Id.NodeId].SetAsDirect();
            int dependencyHash = _dependenciesComparer.GetHashCode(resolvedDependency);
            _internalGuids.TryAdd(dependencyHash, resolvedDependency.Id.NodeId);
        }
    }

    public bool HasDependencies()
    {
        return _resolvedDependencies.Any();
    }

    /// <summary>
    /// Example: adding a@1 with caller NodeId X when nothing is known mints Guid G, stores a clone
    /// with NodeId G, maps its hash to G and X to that hash, and creates info[G]; adding a@1 again
    /// with NodeId Y finds the hash and reuses G, so both calls return G whether or not the set
    /// accepts the second clone.
    /// </summary>
    public Guid AddDependency(ResolvedDependencyV2 dependency)
    {
        int dependencyHash = _dependenciesComparer.GetHashCode(dependency);

        if (!_internalGuids.TryGetValue(dependencyHash, out var guid))
        {
            guid = GetInternalGuid(dependency);
        }

        ResolvedDependencyV2 cloneDependency = CloneDependency(guid, dependency);

        // When the set already holds an equal clone, nothing else is recorded and the internal
        // Guid is returned as is.
        if (!_resolvedDependencies.Add(cloneDependency))
        {
            return guid;
        }

        _internalGuids.TryAdd(dependencyHash, cloneDependency.Id.NodeId);
        // An empty caller NodeId is not recorded; potential private packages arrive this way.
        if (dependency.Id.NodeId != Guid.Empty)
        {
            _convertedGuids.TryAdd(dependency.Id.NodeId, dependencyHash);
        }

        if (!_dependenciesInfos.ContainsKey(cloneDependency.Id.NodeId))
        {
            _dependenciesInfos.Add(cloneDependency.Id.NodeId, new DependenciesInformation(cloneDependency.Id.Name, cloneDependency.Id.Version));
        }

        // This class only ever sets the direct flag on an info entry, never clears it, so a later
        // non-direct duplicate does not downgrade it.
        if (cloneDependency.IsDirect)
        {
            _dependenciesInfos[cloneDependency.Id.NodeId].SetAsDirect();
        }

        return guid;
    }

    /// <summary>
    /// Runs only when the evaluator exists and reports the feature on; production packages are
    /// processed before development ones.
    /// </summary>
    public void AddPotentialPrivatePackage(IEnumerable<Package>? potentialPrivateProd = null, IEnumerable<Package>? potentialPrivateDev = null)
    {
        if (_featureFlagsEvaluator?.IsPotentialPrivatePackagesEnabled() != true)
        {
            return;
        }

        potentialPrivateProd ??= new List<Package>();
        potentialPrivateDev ??= new List<Package>();

        CollectPrivateDependencies(potentialPrivateProd, false);
        CollectPrivateDependencies(potentialPrivateDev, true);
    }

    private void CollectPrivateDependencies(IEnumerable<Package> potentialPrivatePackages, bool isDev)
    {
        foreach (var potentialPrivatePackage in potentialPrivatePackages)
        {
            // Matches on name only, among direct dependencies of the same kind, so a direct
            // dependency at any version suppresses the potential private entry.
            var dependency = _resolvedDependencies.FirstOrDefault(x =>
                x.IsDirect && x.IsDevelopment == isDev && x.Id.Name == potentialPrivatePackage.Name);
            if (dependency is null)
            {
                // NodeId default is Guid.Empty, so AddDependency assigns a fresh or hash-matched
                // internal Guid and records no caller NodeId.
                var newDependency = new ResolvedDependencyV2(
                    default,
                    potentialPrivatePackage.Name,
                    potentialPrivatePackage.Version,
                    isDirect: true,
                    isDev,
                    _resolvingModuleType,
                    isPluginDependency: default,
                    isTestDependency: default,
                    additionalData: default,
                    children: default,
                    targetFrameworks: default,
                    potentialPrivate: true);
                AddDependency(newDependency);
                _logger.Info($"Adding package {newDependency.Id} as potential private");
            }
        }
    }

    /// <summary>
    /// Records a parent-to-child edge in the graph only; the child is not put in the stored set, so
    /// it shows up in results only if it is also added with AddDependency. An unknown parent makes
    /// the call a silent no-op.
    /// </summary>
    public void AddChildDependency(ResolvedDependencyV2 parentDependency, ResolvedDependencyV2 childDependency)
    {
        int parentHash = _dependenciesComparer.GetHashCode(parentDependency);
        int childHash = _dependenciesComparer.GetHashCode(childDependency);

        if (!_internalGuids.TryGetValue(parentHash, out var guid))
        {
            return;
        }

        if (!_internalGuids.TryGetValue(childHash, out var childInternalGuid))
        {
            childInternalGuid = GetInternalGuid(childDependency);
            // The clone is built only to take its NodeId, which equals childInternalGuid.
            ResolvedDependencyV2 cloneDependency = CloneDependency(childInternalGuid, childDependency);

            _internalGuids.Add(childHash, cloneDependency.Id.NodeId);
            // TryAdd keeps the first hash recorded for a caller NodeId.
            _convertedGuids.TryAdd(childDependency.Id.NodeId, childHash);
        }

        // The parent lookup cannot miss: every Guid registered in _internalGuids also receives an
        // info entry.
        _dependenciesInfos[guid].Children.Add(childInternalGuid);

        if (!_dependenciesInfos.ContainsKey(childInternalGuid))
        {
            _dependenciesInfos.Add(childInternalGuid, new DependenciesInformation(childDependency.Id.Name, childDependency.Id.Version ));
        }
    }

    /// <summary>
    /// True once any dependency equivalent under the comparer has been added, marked direct or
    /// recorded as a child.
    /// </summary>
    public bool ContainEquivalentOfDependency(ResolvedDependencyV2 dependency)
    {
        int dependencyHash = _dependenciesComparer.GetHashCode(dependency);
        return _internalGuids.ContainsKey(dependencyHash);
    }

    public DependencyResolverStatus GetDependencyResolverStatus()
    {
        return _dependencyResolverStatus;
    }

    public void SetPackageManagerFile(string packageManagerFile)
    {
        _packageManagerFile = packageManagerFile;
    }

    public void SetResolvingModuleType(ResolvingModuleType resolvingModuleType)
    {
        _resolvingModuleType = resolvingModuleType;
    }

    public void SetDependencyResolverStatus(DependencyResolverStatus dependencyResolverStatus)
    {
        _dependencyResolverStatus = dependencyResolverStatus;
    }

    public void SetMessage(string message)
    {
        _message = message;
    }

    /// <summary>
    /// Without any direct dependency both collections in the result are null; otherwise the path
    /// tree is built first, because GetFilteredDependencies derives the dependency list from it.
    /// </summary>
    public DependencyResolutionResult EndDependencyResolution(
        IEnumerable<ResolvedDependencyId>? dependencies = null,
        IEnumerable<ResolvedDependencyId>? devDependencies = null)
    {
        if (!_resolvedDependencies.Any(p => p.IsDirect))
        {
            return new DependencyResolutionResultV2(null,null)
            {
                PackageManagerFile = _packageManagerFile, ResolvingModuleType = _resolvingModuleType,
                DependencyResolverStatus = _dependencyResolverStatus, Message = _message,
            };
        }

        var dependenciesPath = BuildDependenciesPath(dependencies, devDependencies);
        return new DependencyResolutionResultV2(GetFilteredDependencies(dependenciesPath, dependencies, devDependencies),
            dependenciesPath)
        {
            PackageManagerFile = _packageManagerFile, ResolvingModuleType = _resolvingModuleType,
            DependencyResolverStatus = _dependencyResolverStatus, Message = _message,
        };
    }

    /// <summary>
    /// Produces the V1 flat form, where each selected dependency carries its children as ids
    /// instead of a path tree; without a direct dependency the list is null.
    /// </summary>
    public DependencyResolutionResult EndDependencyResolutionOldTree(
        IEnumerable<ResolvedDependencyId>? dependencies = null,
        IEnumerable<ResolvedDependencyId>? devDependencies = null)
    {
        if (_resolvedDependencies.Any(p => p.IsDirect))
        {
            return new DependencyResolutionResultV1(ResolvedDependenciesOldTree(dependencies, devDependencies))
            {
                PackageManagerFile = _packageManagerFile, ResolvingModuleType = _resolvingModuleType,
                DependencyResolverStatus = _dependencyResolverStatus, Message = _message,
            };
        }
        return new DependencyResolutionResultV1(resolvedDependencies: null)
        {
            PackageManagerFile = _packageManagerFile, ResolvingModuleType = _resolvingModuleType,
            DependencyResolverStatus = _dependencyResolverStatus, Message = _message,
        };
    }

    /// <summary>
    /// Status starts as ShouldNotBeResolved and strings as empty, so a result built without any
    /// setter call reports those values; the evaluator and logger are not touched and survive a
    /// reset.
    /// </summary>
    private void InitProperties()
    {
        _packageManagerFile = string.Empty;
        _convertedGuids = new Dictionary<Guid, int>();
        _internalGuids = new Dictionary<int, Guid>();
        _resolvingModuleType = ResolvingModuleType.Unknown;
        _resolvedDependencies = new HashSet<ResolvedDependencyV2>();
        _dependenciesComparer = new ResolvedDependencyComparerWithoutNodeId();
        _dependenciesInfos = new Dictionary<Guid, DependenciesInformation>();
        _dependencyResolverStatus = DependencyResolverStatus.ShouldNotBeResolved;
        _message = string.Empty;
    }

    /// <summary>
    /// Reuses the internal Guid already linked to the caller NodeId, otherwise mints a new one; the
    /// indexer cannot miss because each _convertedGuids entry is written after its hash is in
    /// _internalGuids. Example: NodeId X first seen as a@1 under hash h1, later passed as b@2,
    /// still gets the Guid of h1.
    /// </summary>
    private Guid GetInternalGuid(ResolvedDependency dependency)
    {
        if (!_convertedGuids.TryGetValue(dependency.Id.NodeId, out int dependencyHash))
        {
            return Guid.NewGuid();
        }

        return _internalGuids[dependencyHash];
    }

    /// <summary>
    /// With no lists, roots are the direct entries; otherwise roots are every graph entry whose
    /// name and version match a listed id, development matches first, direct or not, and an entry
    /// matching both lists is yielded twice.
    /// </summary>
    private IEnumerable<KeyValuePair<Guid, DependenciesInformation>> GetRootDependencies(
        IEnumerable<ResolvedDependencyId>? dependencies, 
        IEnumerable<ResolvedDependencyId>? devDependencies)
    {
        if (dependencies is null && devDependencies is null)
        {
            return _dependenciesInfos.Where(p => p.Value.IsDirect);
        }
        IEnumerable<KeyValuePair<Guid, DependenciesInformation>> resultDependencies = new List<KeyValuePair<Guid, DependenciesInformation>>();
        if (devDependencies is not null)
        {
            resultDependencies = resultDependencies.Concat(_dependenciesInfos.Where(p
                => devDependencies.Any(dd => p.Value.Name == dd.Name && p.Value.Version == dd.Version)));
        }
        if (dependencies is not null)
        {
            resultDependencies = resultDependencies.Concat(_dependenciesInfos.Where(p
                => dependencies.Any(dd => p.Value.Name == dd.Name && p.Value.Version == dd.Version)));
        }
        return resultDependencies;
    }

    private Dictionary<Guid, DependencyPath> BuildDependenciesPath(IEnumerable<ResolvedDependencyId>? dependencies,
        IEnumerable<ResolvedDependencyId>? devDependencies)
    {
        Dictionary<Guid, DependencyPath> tree = new();

        foreach (var (parentGuid, value) in GetRootDependencies(dependencies, devDependencies))
        {
            // If GetRootDependencies yields the same Guid twice, for example a package listed in
            // both dependencies and devDependencies, the first path is kept.
            tree.TryAdd(parentGuid, BuildDependencyPath(value.Children));
        }

        return tree;
    }

    /// <summary>
    /// Walks the graph depth-first with an explicit stack. Each stack entry carries its own copy of
    /// the ancestor set, so a cycle is cut per path while a shared node reached through two parents
    /// is expanded under both.
    /// </summary>
    private DependencyPath BuildDependencyPath(IEnumerable<Guid> children)
    {
        DependencyPath root = new DependencyPath();
        Stack<(Guid guid, DependencyPath dependencyPath,ISet<Guid> guids)> nodesToVisit = new();

        AddNodesToStack(nodesToVisit, root, children, 
            new HashSet<Guid>());

        // A root without children yields an empty path.
        if (nodesToVisit.IsNullOrEmpty())
        {
            return root;
        }

        var (nodeId, currentPath, previousGuids) = nodesToVisit.Pop();

        // PopValue returns Guid.Empty for an empty stack, which ends the loop.
        while (nodeId != Guid.Empty)
        {
            _dependenciesInfos.TryGetValue(nodeId, out var dependencyInfo);
            // A child with no info entry stays in the tree as a leaf, since AddNodesToStack
            // already attached it, but is not expanded.
            if (dependencyInfo is null)
            {
                (nodeId, currentPath, previousGuids) = PopValue(nodesToVisit);
                continue;
            }
            // A node already on its own ancestor path is left as a leaf. Example: root R with
            // child A, where A lists R, gives A, then R under it, then A again as a leaf, because
            // the root itself is not in the initial ancestor set.
            if (previousGuids.Contains(nodeId))
            {
                (nodeId, currentPath, previousGuids) = PopValue(nodesToVisit);
                continue;
            }

            previousGuids.Add(nodeId);
            AddNodesToStack(nodesToVisit, currentPath, dependencyInfo.Children, previousGuids);

            (nodeId, currentPath, previousGuids) = PopValue(nodesToVisit);
        }

        return root;
    }

    private static (Guid guid, DependencyPath currentPath, ISet<Guid> previousGuids) PopValue(Stack<(Guid guid, DependencyPath dependencyPath, ISet<Guid> guids)> nodesToVisit)
    {
        if (!nodesToVisit.IsNullOrEmpty())
        {
            return nodesToVisit.Pop();
        }

        return (Guid.Empty, null, null);
    }

    /// <summary>
    /// Attaches an empty path node for each child under the current node before visiting it, so
    /// every child appears in the tree even if never expanded; each pushed entry gets a copy of the
    /// ancestor set so siblings do not see each other's visits.
    /// </summary>
    private static void AddNodesToStack(Stack<(Guid guid, DependencyPath dependencyPath, ISet<Guid> guids)> nodesToVisit, DependencyPath currentPath, 
        IEnumerable<Guid> children, ISet<Guid> previousGuids)
    {
        foreach (var (child, value) in children.Select(child => (child, new DependencyPath())))
        {
            currentPath.Children.Add(child, value);
            nodesToVisit.Push((child, value, new HashSet<Guid>(previousGuids)));
        }
    }

    /// <summary>
    /// Child ids are resolved against the stored set, so children recorded only through
    /// AddChildDependency are left out of each list.
    /// </summary>
    private IEnumerable<ResolvedDependencyV1> ResolvedDependenciesOldTree(IEnumerable<ResolvedDependencyId>? dependencies, IEnumerable<ResolvedDependencyId>? devDependencies)
    {
        List<ResolvedDependencyV1> resolvedDependencies = new();
        
        IEnumerable<ResolvedDependencyV2> dependenciesClone = CloneDependencies();

        foreach (var resolvedDependency in GetFilteredDependencies(dependenciesClone, dependencies, devDependencies))
        {
            List<ResolvedDependencyId> children = new List<ResolvedDependencyId>();
            // The indexer cannot miss: every stored dependency has an info entry.
            foreach(Guid childGuid in _dependenciesInfos[resolvedDependency.Id.NodeId].Children)
            {
                var child = _resolvedDependencies!.FirstOrDefault(d => d.Id.NodeId == childGuid);
                if (child is not null)
                {
                    children.Add(new ResolvedDependencyId(child.Id.Name, child.Id.Version, child.Id.NodeId));
                }
            }
            resolvedDependencies.Add(CreateResolvedDependencyV1(resolvedDependency, children));
        }

        return resolvedDependencies;
    }

    /// <summary>
    /// Collects every Guid in the path tree, roots and descendants, in pre-order; the same list is
    /// passed down the recursion and Union drops repeats, so a node appearing under several parents
    /// is listed once.
    /// </summary>
    private IEnumerable<Guid>? GetFlatPath(IDictionary<Guid, DependencyPath> dependencyPath, List<Guid>? flatPath = null)
    {
        if (flatPath is null)
        {
            flatPath = new List<Guid>();
        }
        foreach (var tree in dependencyPath)
        {
            flatPath.Add(tree.Key);
            flatPath = flatPath.Union(GetFlatPath(tree.Value.Children, flatPath)).ToList();
        }

        return flatPath;
    }

    /// <summary>
    /// Keeps clones of stored dependencies whose internal Guid occurs anywhere in the tree, then
    /// applies the name and version lists.
    /// </summary>
    private IEnumerable<ResolvedDependencyV2> GetFilteredDependencies(IDictionary<Guid, DependencyPath> dependencyPath, 
        IEnumerable<ResolvedDependencyId>? dependencies, 
        IEnumerable<ResolvedDependencyId>? devDependencies)
    {
        IEnumerable<Guid>? flatPath = GetFlatPath(dependencyPath);
        IEnumerable<ResolvedDependencyV2> resolvedDependenciesTree = CloneDependencies().Where(resolvedDependency => flatPath!.Contains(resolvedDependency.Id.NodeId));
        return GetFilteredDependencies(resolvedDependenciesTree, dependencies, devDependencies);
    }

    /// <summary>
    /// Development matches come first and get IsDevelopment set; that happens lazily, when the
    /// returned sequence is enumerated, and again on each enumeration. A dependency matching both
    /// lists appears twice. With neither list given, the stored set itself is returned in place of
    /// the input sequence.
    /// </summary>
    private IEnumerable<ResolvedDependencyV2> GetFilteredDependencies(
        IEnumerable<ResolvedDependencyV2> resolvedDependencies, 
        IEnumerable<ResolvedDependencyId>? dependencies,
        IEnumerable<ResolvedDependencyId>? devDependencies)
    {
        IEnumerable<ResolvedDependencyV2> clonedDependencies = new List<ResolvedDependencyV2>();
        if (devDependencies is not null)
        {
            clonedDependencies = clonedDependencies.Concat(resolvedDependencies.Where(d =>
            {
                if (devDependencies.FirstOrDefault(dd =>
                        d.Id.Name == dd.Name && d.Id.Version == dd.Version) is null)
                {
                    return false;
                }

                d.IsDevelopment = true;
                return true;
            }));
        }

        if (dependencies is not null)
        {
            clonedDependencies = clonedDependencies.Concat(resolvedDependencies.Where(d =>
                dependencies.Any(dd => d.Id.Name == dd.Name && d.Id.Version == dd.Version)));
        }

        if (devDependencies is null && dependencies is null)
        {
            clonedDependencies = _resolvedDependencies;
        }

        return clonedDependencies;
    }

    /// <summary>
    /// Copies every field into the V1 shape and attaches the given child ids.
    /// </summary>
    private static ResolvedDependencyV1 CreateResolvedDependencyV1(ResolvedDependency resolvedDependency, List<ResolvedDependencyId> children)
    {
        return new ResolvedDependencyV1(resolvedDependency.Id, resolvedDependency.IsDirect,
            resolvedDependency.IsDevelopment, resolvedDependency.ResolvingModuleType,
            resolvedDependency.IsPluginDependency, resolvedDependency.IsTestDependency,
            resolvedDependency.AdditionalData, resolvedDependency.TargetFrameworks,
            resolvedDependency.PotentialPrivate)
        {
            Children = children
        };
    }

    /// <summary>
    /// Lazy: each enumeration builds new clones, so changes made to them never reach the stored
    /// set.
    /// </summary>
    private IEnumerable<ResolvedDependencyV2> CloneDependencies()
    {
        return _resolvedDependencies.Select(d => CloneDependency(d.Id.NodeId, d));
    }

    /// <summary>
    /// Children are rebuilt into a new list of name-and-version ids, so the clone does not share
    /// the source's children list; NodeId is replaced by the given Guid.
    /// </summary>
    private ResolvedDependencyV2 CloneDependency(Guid nodeId, ResolvedDependencyV2 dependency)
    {
        var children = dependency.Children.Select(child =>
            new ChildDependencyId(child.Name, child.Version)).ToList();

        return new ResolvedDependencyV2(nodeId,
            dependency.Id.Name, dependency.Id.Version, dependency.IsDirect, dependency.IsDevelopment,
            dependency.ResolvingModuleType, dependency.IsPluginDependency, dependency.IsTestDependency,
            dependency.AdditionalData, children, dependency.TargetFrameworks,
            dependency.PotentialPrivate);
    }
}
