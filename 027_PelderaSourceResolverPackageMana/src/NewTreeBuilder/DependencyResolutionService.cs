/*
 * Collects the dependencies and parent–child edges reported for one manifest, and merges reports
 * that describe the same dependency under different node ids. Each incoming dependency is matched
 * by a hash that ignores its node id, mapped to an internal Guid, and stored as a clone carrying
 * that Guid. Edges and the direct flag are kept per internal Guid. Callers add dependencies before
 * adding edges from them, may mark direct ones by predicate, and set the metadata. They then call
 * one End method to get either a rooted path tree or a flat list; state accumulates until
 * ResetDependencyResolution clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder
{
    public sealed class DependencyResolutionService : IDependencyResolutionService
    {
        private string _packageManagerFile;
        private ResolvingModuleType _resolvingModuleType;
        private DependencyResolverStatus _dependencyResolverStatus;
        private string _message;
        /// <summary>
        /// Keyed by internal node id; holds each node's child ids and whether it is a root. Every
        /// clone in _resolvedDependencies has an entry here, which the indexers in
        /// MarkDependenciesAsDirect and ResolvedDependenciesOldTree rely on.
        /// </summary>
        private Dictionary<Guid, DependenciesInformation> _dependenciesInfos;
        /// <summary>
        /// Clones with internal node ids; children registered only through AddChildDependency are
        /// never stored here.
        /// </summary>
        private HashSet<ResolvedDependencyV2> _resolvedDependencies;
        /// <summary>
        /// Maps a caller's node id to the hash it was first seen with, so together with
        /// _internalGuids a caller id leads to an internal id.
        /// </summary>
        private Dictionary<Guid, int> _convertedGuids;
        /// <summary>
        /// Maps a hash that ignores node id to an internal node id, so equivalent dependencies
        /// reported twice share one node.
        /// </summary>
        private Dictionary<int, Guid> _internalGuids;
        private ResolvedDependencyComparerWithoutNodeId _dependenciesComparer;

        public DependencyResolutionService() => InitProperties();
        
        /// <summary>
        /// Must run between manifests when the instance is reused, because every collection and all
        /// the metadata otherwise keep the previous resolution's data.
        /// </summary>
        public void ResetDependencyResolution() => InitProperties();
        
        /// <summary>
        /// The predicate runs over the stored clones, not caller objects, so the flag reaches both
        /// End methods. Each match also becomes a root for BuildDependenciesPath.
        /// </summary>
        public void MarkDependenciesAsDirect(Func<ResolvedDependency, bool> isDirectDependency)
        {
            var directResolvedDependencies = _resolvedDependencies
                .Where(resolvedDependency => isDirectDependency(resolvedDependency));
            
            foreach (var directResolvedDependency in directResolvedDependencies)
            {
                directResolvedDependency.IsDirect = true;
                _dependenciesInfos[directResolvedDependency.Id.NodeId].SetAsDirect();
                var hash = _dependenciesComparer.GetHashCode(directResolvedDependency);
                _internalGuids.TryAdd(hash, directResolvedDependency.Id.NodeId);
            }
        }
        
        /// <summary>
        /// Returns the internal node id the dependency is stored under, which can differ from the
        /// caller's Id.NodeId.
        /// </summary>
        public Guid AddDependency(ResolvedDependencyV2 dependency)
        {
            var hashDependency = _dependenciesComparer.GetHashCode(dependency);
            // An equivalent dependency already seen wins, then an earlier mapping of the same
            // caller node id, and only then a fresh Guid.
            if (!_internalGuids.TryGetValue(hashDependency, out var internalGuid))
                internalGuid = GetInternalGuid(dependency);
            
            var newResolvedDependency = CloneDependency(internalGuid, dependency);

            // If the set already holds an equal clone, nothing is registered and the found id is
            // returned.
            if (!_resolvedDependencies.Add(newResolvedDependency))
                return internalGuid;
            
            // Example: caller id E1 first seen with hash 42 gets new Guid G. A later dependency
            // with id E1 but hash 99 reuses G through E1 → 42 → G, and if the set accepts it, adds
            // 99 → G while E1 → 42 stays.
            _internalGuids.TryAdd(hashDependency, newResolvedDependency.Id.NodeId);
            _convertedGuids.TryAdd(dependency.Id.NodeId, hashDependency);
            
            if (!_dependenciesInfos.ContainsKey(newResolvedDependency.Id.NodeId))
                _dependenciesInfos.Add(newResolvedDependency.Id.NodeId, new DependenciesInformation());
            
            if (newResolvedDependency.IsDirect)
                _dependenciesInfos[newResolvedDependency.Id.NodeId].SetAsDirect();
            
            return internalGuid;
        }

        /// <summary>
        /// An edge whose parent hash was never registered is dropped without error, so the parent
        /// must be added first, whether through AddDependency, MarkDependenciesAsDirect or as an
        /// earlier child.
        /// </summary>
        public void AddChildDependency(ResolvedDependencyV2 parentDependency, ResolvedDependencyV2 childDependency)
        {
            var hashParentDependency = _dependenciesComparer.GetHashCode(parentDependency);
            var hashChildDependency = _dependenciesComparer.GetHashCode(childDependency);

            if (!_internalGuids.TryGetValue(hashParentDependency, out var parentDependencyNodeId)) 
                return;
        
            // A new child gets an internal id and mappings. Its clone is used only for that id and
            // is not stored, so the child shows in the path tree but not in the old-tree list.
            if (!_internalGuids.TryGetValue(hashChildDependency, out var childDependencyNodeId))
            {
                childDependencyNodeId = GetInternalGuid(childDependency);
                var newChildDependency = CloneDependency(childDependencyNodeId, childDependency);
                _internalGuids.Add(hashChildDependency, newChildDependency.Id.NodeId);
                _convertedGuids.TryAdd(childDependency.Id.NodeId, hashChildDependency);
            }

            // Children records each child once, however many times the pair is reported.
            if (!_dependenciesInfos[parentDependencyNodeId].Children.Contains(childDependencyNodeId))
                _dependenciesInfos[parentDependencyNodeId].Children.Add(childDependencyNodeId);
            // The entry lets BuildDependencyPath expand the child and lets later edges use it as a
            // parent.
            if (!_dependenciesInfos.ContainsKey(childDependencyNodeId))
                _dependenciesInfos.Add(childDependencyNodeId, new DependenciesInformation());
        }
        
        /// <summary>
        /// True when the hash was registered by any route: an added dependency, a child, or a
        /// dependency marked direct.
        /// </summary>
        public bool ContainEquivalentOfDependency(ResolvedDependencyV2 dependency)
        {
            var hashDependency = _dependenciesComparer.GetHashCode(dependency);
            return _internalGuids.ContainsKey(hashDependency);
        }

        public DependencyResolverStatus GetDependencyResolverStatus() => _dependencyResolverStatus;

        public void SetPackageManagerFile(string packageManagerFile) => _packageManagerFile = packageManagerFile;

        public void SetResolvingModuleType(ResolvingModuleType resolvingModuleType) => _resolvingModuleType = resolvingModuleType;

        public void SetDependencyResolverStatus(DependencyResolverStatus dependencyResolverStatus) =>
            _dependencyResolverStatus = dependencyResolverStatus;

        public void SetMessage(string message) => _message = message;
        
        /// <summary>
        /// With no direct dependency, both collections are null, but the metadata from the setters
        /// is still returned.
        /// </summary>
        public DependencyResolutionResult EndDependencyResolution()
        {
            if (!_resolvedDependencies.Any(p => p.IsDirect))
            {
                return new DependencyResolutionResultV2(null, null)
                {
                    PackageManagerFile = _packageManagerFile,
                    ResolvingModuleType = _resolvingModuleType,
                    DependencyResolverStatus = _dependencyResolverStatus,
                    Message = _message
                };
            }
            
            // The path map is keyed by the internal id of each direct dependency.
            return new DependencyResolutionResultV2(_resolvedDependencies, BuildDependenciesPath())
            {
                PackageManagerFile = _packageManagerFile,
                ResolvingModuleType = _resolvingModuleType,
                DependencyResolverStatus = _dependencyResolverStatus,
                Message = _message
            };
        }

        /// <summary>
        /// Same rule for the no-direct case, but the dependencies are flattened into V1 entries
        /// that list their children instead of forming a path tree.
        /// </summary>
        public DependencyResolutionResult EndDependencyResolutionOldTree()
        {
            if (!_resolvedDependencies.Any(p => p.IsDirect))
            {
                return new DependencyResolutionResultV1(null)
                {
                    PackageManagerFile = _packageManagerFile,
                    ResolvingModuleType = _resolvingModuleType,
                    DependencyResolverStatus = _dependencyResolverStatus,
                    Message = _message
                }; 
            }
            
            return new DependencyResolutionResultV1(ResolvedDependenciesOldTree())
            {
                PackageManagerFile = _packageManagerFile,
                ResolvingModuleType = _resolvingModuleType,
                DependencyResolverStatus = _dependencyResolverStatus,
                Message = _message
            };
        }

        /// <summary>
        /// Status defaults to ShouldNotBeResolved and module type to Unknown until the setters
        /// change them.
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
        /// Copies every field under the given node id; children are rebuilt from name and version
        /// only.
        /// </summary>
        private static ResolvedDependencyV2 CloneDependency(Guid nodeId, ResolvedDependencyV2 dependency)
        {
            var children = dependency.Children
                .Select(child => new ChildDependencyId(child.Name, child.Version))
                .ToList();

            return new ResolvedDependencyV2(
                nodeId,
                dependency.Id.Name,
                dependency.Id.Version,
                dependency.IsDirect,
                dependency.IsDevelopment,
                dependency.ResolvingModuleType,
                dependency.IsPluginDependency,
                dependency.IsTestDependency,
                dependency.AdditionalData,
                children,
                dependency.TargetFrameworks
            );
        }

        /// <summary>
        /// Reuses the internal id already given to this caller node id, found through its stored
        /// hash; otherwise issues a new Guid.
        /// </summary>
        private Guid GetInternalGuid(ResolvedDependency dependency)
        {
            return _convertedGuids.TryGetValue(dependency.Id.NodeId, out var hash) 
                ? _internalGuids[hash] 
                : Guid.NewGuid();
        }

        private IEnumerable<KeyValuePair<Guid, DependenciesInformation>> GetRootDependencies()
        {
            return _dependenciesInfos.Where(p => p.Value.IsDirect);
        }

        private Dictionary<Guid, DependencyPath> BuildDependenciesPath()
        {
            var result = new Dictionary<Guid, DependencyPath>();
            
            foreach (var (guid, info) in GetRootDependencies())
                result.Add(guid, BuildDependencyPath(info.Children));
            
            return result;
        }

        /// <summary>
        /// Iterative depth-first walk. Each stack entry carries its own copy of the ancestors on
        /// its branch, so a node reached by two branches is expanded under both, while a node
        /// already among its ancestors stays an empty leaf.
        /// </summary>
        private DependencyPath BuildDependencyPath(IEnumerable<Guid> children)
        {
            var resultPath = new DependencyPath();
            var nodesToVisit = new Stack<(Guid NodeId, DependencyPath Path, ISet<Guid> PreviousGuids)>();
            AddNodesToStack(nodesToVisit, resultPath, children, new HashSet<Guid>());

            if (nodesToVisit.IsNullOrEmpty())
                return resultPath;
            
            // The empty Guid marks the end: PopValue returns it once the stack is exhausted, and
            // internal ids come from Guid.NewGuid.
            var (nodeId, path, previousGuids) = nodesToVisit.Pop();
            while (nodeId != Guid.Empty)
            {
                _dependenciesInfos.TryGetValue(nodeId, out var dependenciesInformation);
                // Ids without an entry are not expanded; their path stays empty.
                if (dependenciesInformation == null)
                {
                    (nodeId, path, previousGuids) = PopValue(nodesToVisit);
                    continue;
                }

                // Example: root children [A], edges A → B → A. A expands with ancestors {A}, B
                // with {A, B}, and the second A is found and left empty. The root itself is not in
                // the set, so an edge back to it expands it once more.
                if (previousGuids.Contains(nodeId))
                {
                    (nodeId, path, previousGuids) = PopValue(nodesToVisit);
                    continue;
                }

                // This adds to the popped entry's own copy, which AddNodesToStack copies again for
                // each child.
                previousGuids.Add(nodeId);
                AddNodesToStack(nodesToVisit, path, dependenciesInformation.Children, previousGuids);

                (nodeId, path, previousGuids) = PopValue(nodesToVisit);
            }

            return resultPath;
        }

        private static (Guid NodeId, DependencyPath Path, ISet<Guid> PreviousGuids) PopValue(
            Stack<(Guid NodeId, DependencyPath Path, ISet<Guid> PreviousGuids)> nodesToVisit)
        {
            return !nodesToVisit.IsNullOrEmpty() ? nodesToVisit.Pop() : (Guid.Empty, null, null);
        }

        /// <summary>
        /// Each child's path is attached to the parent's path before the child is visited, so the
        /// whole tree is in place once the stack drains.
        /// </summary>
        private static void AddNodesToStack(
            Stack<(Guid NodeId, DependencyPath Path, ISet<Guid> PreviousGuids)> nodesToVisit,
            DependencyPath currentPath,
            IEnumerable<Guid> children,
            ISet<Guid> previousGuids)
        {
            var newNodes = children
                .Select(child => (child, new DependencyPath()));

            foreach (var (child, childDependencyPath) in newNodes)
            {
                currentPath.Children.Add(child, childDependencyPath);
                nodesToVisit.Push((child, childDependencyPath, new HashSet<Guid>(previousGuids)));
            }
        }

        /// <summary>
        /// One V1 entry per stored clone. Each child id is matched by a linear scan of the set, and
        /// ids with no stored clone are left out.
        /// </summary>
        private IEnumerable<ResolvedDependencyV1> ResolvedDependenciesOldTree()
        {
            var resolvedDependencies = new List<ResolvedDependencyV1>();
            foreach (var dependency in _resolvedDependencies)
            {
                var childrenIdentifiers = new List<ResolvedDependencyId>();
                var childrenGuids = _dependenciesInfos[dependency.Id.NodeId].Children;
                foreach (var childGuid in childrenGuids)
                {
                    var childDependency = _resolvedDependencies.FirstOrDefault(d => d.Id.NodeId == childGuid);
                    if (childDependency != null)
                    {
                        childrenIdentifiers.Add(new ResolvedDependencyId(
                            childDependency.Id.Name,
                            childDependency.Id.Version,
                            childDependency.Id.NodeId)
                        );
                    }
                }

                resolvedDependencies.Add(CreateResolvedDependencyV1(dependency, childrenIdentifiers));
            }
            
            return resolvedDependencies;
        }

        /// <summary>
        /// Children is assigned after construction from the ids gathered by
        /// ResolvedDependenciesOldTree.
        /// </summary>
        private static ResolvedDependencyV1 CreateResolvedDependencyV1(
            ResolvedDependency resolvedDependency,
            List<ResolvedDependencyId> children)
        {
            return new ResolvedDependencyV1(
                resolvedDependency.Id,
                resolvedDependency.IsDirect,
                resolvedDependency.IsDevelopment,
                resolvedDependency.ResolvingModuleType,
                resolvedDependency.IsPluginDependency,
                resolvedDependency.IsTestDependency,
                resolvedDependency.AdditionalData,
                resolvedDependency.TargetFrameworks
            )
            {
                Children = children
            };
        }
    }
}
