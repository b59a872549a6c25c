/*
 * Turns a project's yarn.lock, package.json and workspace manifests into resolved dependency
 * records. The records are either returned as a list or pushed into a resolution service.
 * GetDependenciesById parses the lock file into entries keyed by their header aliases, gathers the
 * name@range keys that the root and workspace manifests declare, and flags reachable entries as
 * prod, dev and direct. Both public entry points then walk every lock entry and build a record
 * named from its first alias. Each child is linked by finding the lock entry whose aliases contain
 * the child's name@range. Prod marking must run before dev marking, because dev marking leaves
 * prod entries untouched.
 */
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Infra;
using Ensure = Peldera.Infra.Ensure;

namespace Peldera.SourceResolver.Yarn.DependencyProvider
{
    /// <summary>
    /// Two entry points over the same parse: one returns version 1 records with children held as
    /// ids, the other feeds version 2 records and their child links into the given service.
    /// </summary>
    public interface IYarnDependenciesProvider
    {
        IEnumerable<ResolvedDependencyV1> ParseYarnLockFile(string dirPath);
        void ParseYarnLockFile(IDependencyResolutionService dependencyResolutionService, string dirPath);
    }

    public sealed class YarnDependenciesProvider : IYarnDependenciesProvider
    {
        private readonly Services.IWorkspacesCollector _workspacesCollector;
        private readonly IJsonFileParser _jsonParser;
        private readonly IFileSystem _fileSystem;

        public YarnDependenciesProvider(IJsonFileParser jsonParser, IFileSystem fileSystem, Services.IWorkspacesCollector workspacesCollector)
        {
            _workspacesCollector = workspacesCollector;
            _jsonParser = jsonParser;
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Yields one record per lock entry whose first alias contains '@', including entries no
        /// manifest reaches, which keep IsDevelopment and IsDirect false.
        /// </summary>
        public IEnumerable<ResolvedDependencyV1> ParseYarnLockFile(string dirPath) => CreateDependencies(GetDependenciesById(dirPath));
        public void ParseYarnLockFile(IDependencyResolutionService dependencyResolutionService, string dirPath)
        {
            // Parsing and marking are the same as the list-returning overload; only record
            // creation differs.
            var parsedLockFile = GetDependenciesById(dirPath);
            CreateDependencies(dependencyResolutionService, parsedLockFile);
        }

        private Dictionary<string, YarnPackageLockDependency> GetDependenciesById(string dirPath)
        {
            Ensure.NotNullOrWhitespace(nameof(dirPath), dirPath);
            var lockFilePath = Path.Combine(dirPath, Constants.LockFileName);
            // Keys are entry headers with quotes and the trailing colon removed, e.g.
            // 'lodash@^4.17.0, lodash@^4.17.21'.
            var dependencies = YarnLockParser.ParseFile(lockFilePath);
            var packageJsonPath = Path.Combine(dirPath, Constants.ManifestFileName);

            // The raw manifest text is kept because the workspace collector takes it as a string,
            // while the DTO supplies the dependency maps.
            var packageJsonContent = _fileSystem.ReadFile(packageJsonPath);
            var packageJsonDto = _jsonParser.ParseString<PackageJsonDto>(packageJsonContent);

            // Only the values of the returned dictionary, the workspace manifest contents, are
            // read in GetPackageKeys.
            var subPackageFiles = _workspacesCollector.CollectWorkspacesFiles(dirPath, packageJsonContent);
            var (prodKeys, devKeys) = GetPackageKeys(packageJsonDto, subPackageFiles);

            // Prod runs first so a package reachable from both trees ends up prod only:
            // MarkDevPackages neither flags nor descends into entries already marked IsProd.
            MarkProdPackages(prodKeys, dependencies, true);
            MarkDevPackages(devKeys, dependencies, true);

            return dependencies;
        }

        /// <summary>
        /// Merges root and workspace manifests into two sets of name@range keys, so the same range
        /// declared by several manifests counts once. A package listed under both dependencies and
        /// devDependencies lands in both sets, and the prod pass wins.
        /// </summary>
        private (IReadOnlyCollection<string> ProdKeys, IReadOnlyCollection<string> DevKeys) GetPackageKeys(PackageJsonDto originalPackageJson, IDictionary<string, string> workspacesFiles)
        {
            var prodKeys = new HashSet<string>();
            var devKeys = new HashSet<string>();

            prodKeys.UnionWith(ConvertToPackageKeys(originalPackageJson.Dependencies));
            devKeys.UnionWith(ConvertToPackageKeys(originalPackageJson.DevDependencies));

            foreach (var (_, packageJsonFileContent) in workspacesFiles)
            {
                var packageJsonDto = _jsonParser.ParseString<PackageJsonDto>(packageJsonFileContent);

                prodKeys.UnionWith(ConvertToPackageKeys(packageJsonDto.Dependencies));
                devKeys.UnionWith(ConvertToPackageKeys(packageJsonDto.DevDependencies));
            }

            return (prodKeys, devKeys);
        }

        /// <summary>
        /// A missing dependencies section yields no keys.
        /// </summary>
        private static IEnumerable<string> ConvertToPackageKeys(Dictionary<string, string> dependencies)
            => dependencies.EmptyIfNull()
                .Select(GeneratePackageKey)
                .ToList();

        /// <summary>
        /// Recursive depth-first walk. Each key matches the first lock entry whose comma-separated
        /// aliases include it exactly, so 'lodash@^4.17.0' matches header 'lodash@^4.17.0,
        /// lodash@^4.17.21'. Keys matching no entry are ignored.
        /// </summary>
        private static void MarkProdPackages(IEnumerable<string> prodKeys, IReadOnlyDictionary<string, YarnPackageLockDependency> dependencies, bool isDirect = true)
        {
            foreach (var packageKey in prodKeys)
            {
                var (key, package) = dependencies.FirstOrDefault(k => k.Key.Split(", ").Contains(packageKey));
                // The IsProd check ends recursion on cycles and on entries already walked; only
                // the first visit takes IsDirect from the argument, and transitive calls pass
                // false.
                if (string.IsNullOrWhiteSpace(key) == false && package.IsProd == false)
                {
                    dependencies[key].IsDirect = isDirect;
                    dependencies[key].IsProd = true;
                    MarkProdPackages(package.AllDependencies, dependencies, false);
                }
                else if (string.IsNullOrWhiteSpace(key) == false && isDirect)
                {
                    // An already-prod entry named again by a manifest becomes direct; its subtree
                    // was marked on the first visit, so there is no recursion here.
                    dependencies[key].IsDirect = true;
                }
            }
        }

        /// <summary>
        /// Same walk as MarkProdPackages, but entries already prod are neither flagged dev nor
        /// descended into, so their subtrees stay prod only.
        /// </summary>
        private static void MarkDevPackages(IEnumerable<string> devKeys, IReadOnlyDictionary<string, YarnPackageLockDependency> dependencies, bool isDirect = true)
        {
            foreach (var packageKey in devKeys)
            {
                var (key, package) = dependencies.FirstOrDefault(k => k.Key.Split(", ").Contains(packageKey));
                // The IsDevelopment check stops cycles and repeat visits within the dev pass.
                if (string.IsNullOrWhiteSpace(key) == false && package.IsProd == false && package.IsDevelopment == false)
                {
                    dependencies[key].IsDirect = isDirect;
                    dependencies[key].IsDevelopment = true;
                    MarkDevPackages(package.AllDependencies, dependencies, false);
                }
                else if (string.IsNullOrWhiteSpace(key) == false && isDirect && package.IsProd == false)
                {
                    // A direct dev reference to an entry already flagged dev sets IsDirect; prod
                    // entries keep the IsDirect value the prod pass gave them.
                    dependencies[key].IsDirect = true;
                }
            }
        }

        /// <summary>
        /// Builds the alias form used in lock headers, e.g. ('react', '^18.2.0') gives
        /// 'react@^18.2.0'.
        /// </summary>
        private static string GeneratePackageKey(KeyValuePair<string, string> package)
            => $"{package.Key}@{package.Value}";

        private static IReadOnlyCollection<ResolvedDependencyV1> CreateDependencies(Dictionary<string, YarnPackageLockDependency> yarnDependencies)
        {
            var extractedDependencies = new List<ResolvedDependencyV1>();

            foreach (var (yarnDependencyKey, yarnDependencyValue) in yarnDependencies)
            {
                AddDependency(yarnDependencies, extractedDependencies, yarnDependencyValue, yarnDependencyKey);
            }

            return extractedDependencies;
        }

        private static void AddDependency(Dictionary<string, YarnPackageLockDependency> lockDependencies,
            ICollection<ResolvedDependencyV1> extractedDependencies,
            YarnPackageLockDependency yarnDependencyValue,
            string yarnDependencyKey)
        {
            // An entry whose first alias has no '@' produces no record and is never linked as a
            // child.
            if (TryGetNameFromKey(yarnDependencyKey, out var name) == false)
            {
                return;
            }

            // Takes the Resolved text before the first '#', or empty when the entry had no
            // resolved line, e.g. 'x.tgz#abc' gives 'x.tgz'.
            var checksumValue = string.Empty;
            if (yarnDependencyValue.Resolved is not null)
            {
                checksumValue = yarnDependencyValue.Resolved.Split('#').First();
            }

            // NodeId is the entry's Guid, which child references reuse so links point at the same
            // node; IsProd is not passed on, only IsDevelopment and IsDirect.
            var yarnResolvedDependency = ResolvedDependencyCreatorV1.CreateYarn(
                yarnDependencyValue.NodeId,
                name,
                yarnDependencyValue.Version,
                yarnDependencyValue.IsDevelopment,
                yarnDependencyValue.IsDirect,
                checksumValue);

            extractedDependencies.Add(yarnResolvedDependency);
            // Children are linked by id only; each child's own record is created when the outer
            // loop reaches its entry.
            AddChildDependencies(yarnDependencyValue.AllDependencies, yarnResolvedDependency, lockDependencies);
        }

        private static void AddChildDependencies(
            IEnumerable<string> childDependencies,
            ResolvedDependencyV1 yarnResolvedDependency,
            Dictionary<string, YarnPackageLockDependency> lockDependencies)
        {
            // Each child string is name@range. The lookup scans every lock key and splits it, so
            // cost grows with entries times children. Children missing from the lock, or whose key
            // has no '@', are skipped.
            foreach (var child in childDependencies.EmptyIfNull())
            {
                var relevantKey = lockDependencies.Keys
                    .FirstOrDefault(k => k.Split(", ")
                        .Contains(child));
                if (relevantKey is not null && TryGetNameFromKey(relevantKey, out var childName))
                {
                    var childValue = lockDependencies[relevantKey];
                    var resolvedDependencyId = new ResolvedDependencyId(childValue.NodeId, childName, childValue.Version);
                    yarnResolvedDependency.AddChild(resolvedDependencyId);
                }
            }
        }

        /// <summary>
        /// Version 2 counterpart of the list-building path, pushing each record into the service
        /// instead of a list.
        /// </summary>
        private static void CreateDependencies(IDependencyResolutionService dependencyResolutionService, Dictionary<string, YarnPackageLockDependency> lockDependencies)
        {
            foreach (var (yarnDependencyKey, yarnDependencyValue) in lockDependencies)
            {
                AddDependency(lockDependencies, dependencyResolutionService, yarnDependencyValue, yarnDependencyKey);
            }
        }

        private static void AddDependency(Dictionary<string, YarnPackageLockDependency> lockDependencies,
            IDependencyResolutionService dependencyResolutionService,
            YarnPackageLockDependency yarnDependencyValue,
            string yarnDependencyKey)
        {
            if (TryGetNameFromKey(yarnDependencyKey, out var name) == false)
            {
                return;
            }

            var checksumValue = string.Empty;
            if (yarnDependencyValue.Resolved is not null)
            {
                checksumValue = yarnDependencyValue.Resolved.Split('#').First();
            }

            var yarnResolvedDependency = ResolvedDependencyCreatorV2.CreateYarn(
                yarnDependencyValue.NodeId,
                name,
                yarnDependencyValue.Version,
                yarnDependencyValue.IsDevelopment,
                yarnDependencyValue.IsDirect,
                checksumValue);

            // Children are built and added to parent.Children before the parent is registered, so
            // the service receives the parent with its child ids already filled.
            var childDependencies = AddChildDependencies(yarnResolvedDependency, yarnDependencyValue.AllDependencies, lockDependencies);
            dependencyResolutionService.AddDependency(yarnResolvedDependency);

            // EmptyIfNull covers the null that AddChildDependencies returns when a matched child
            // key yields no name.
            foreach (var childDependency in childDependencies.EmptyIfNull())
            {
                dependencyResolutionService.AddChildDependency(yarnResolvedDependency, childDependency);
            }
        }

        /// <summary>
        /// Unlike the version 1 path, builds a separate V2 record for each child from that child's
        /// own lock entry and NodeId, and adds a name and version ChildDependencyId to the parent.
        /// </summary>
        private static IEnumerable<ResolvedDependencyV2> AddChildDependencies(
            ResolvedDependencyV2 parent,
            IEnumerable<string> valueDependencies,
            Dictionary<string, YarnPackageLockDependency> lockDependencies)
        {
            var result = new List<ResolvedDependencyV2>();

            foreach (var child in valueDependencies.EmptyIfNull())
            {
                var relevantKey = lockDependencies.Keys.FirstOrDefault(k => k.Split(", ").Contains(child));
                if (relevantKey is not null)
                {
                    YarnPackageLockDependency childValue = lockDependencies[relevantKey];

                    if (TryGetNameFromKey(relevantKey, out var childName) == false)
                    {
                        return default;
                    }

                    var checksumValue = string.Empty;
                    if (childValue.Resolved is not null)
                    {
                        checksumValue = childValue.Resolved.Split('#').First();
                    }

                    var resolvedDependency = ResolvedDependencyCreatorV2.CreateYarn(
                        childValue.NodeId,
                        childName,
                        childValue.Version,
                        childValue.IsDevelopment,
                        childValue.IsDirect,
                        checksumValue);

                    result.Add(resolvedDependency);
                    parent.Children.Add(new ChildDependencyId(childName, childValue.Version));
                }
            }

            return result;
        }

        private static bool TryGetNameFromKey(string yarnDependencyKey, out string name)
        {
            // The greedy group splits at the last '@' of the first alias, so '@babel/core@^7.0.0'
            // gives '@babel/core'; with no '@' the match fails and name is empty.
            var match = Regex.Match(yarnDependencyKey.Split(", ").First(), @"(?<package>.*)@(?<version>.*)", RegexOptions.Compiled);
            name = match.Groups["package"].Value;
            return match.Success;
        }
    }
}
