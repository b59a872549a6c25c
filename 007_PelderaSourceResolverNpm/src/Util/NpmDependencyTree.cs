using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;
using Peldera.SourceResolver.Npm.FileModel;
using Peldera.SourceResolver.Npm.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Npm.Util
{
    /// <summary>
    /// One installed package, once per name and version, with the packages it requires.
    /// </summary>
    public sealed class NpmPackageNode
    {
        public NpmPackageNode(string name, string version, string resolved, bool isDirect, bool isDevelopment)
        {
            Name = name;
            Version = version;
            Resolved = resolved;
            IsDirect = isDirect;
            IsDevelopment = isDevelopment;
        }

        public string Name { get; }
        public string Version { get; }
        public string Resolved { get; }
        public bool IsDirect { get; set; }
        public bool IsDevelopment { get; }
        public List<NpmPackageNode> Children { get; } = new List<NpmPackageNode>();
    }

    /// <summary>
    /// Walks an installed tree (a lock file's "dependencies" or `npm ls --json`) from the
    /// manifest's dependencies, as node finds a required package: in the package's own nested
    /// dependencies first, then in its parents', then at the top.
    /// </summary>
    public static class NpmDependencyTree
    {
        /// <summary>
        /// The production dependencies are walked first, so a package that production and
        /// development both reach is production. hoistedTree is searched last: a Lerna root's
        /// tree, where a hoisted bootstrap put the packages' dependencies.
        /// </summary>
        public static IReadOnlyCollection<NpmPackageNode> Build(PackageJsonFile manifest,
            Dictionary<string, PackageLockDependency> installedTree,
            Dictionary<string, PackageLockDependency> hoistedTree = null)
        {
            var packages = new Dictionary<string, NpmPackageNode>();
            var expanded = new HashSet<string>();
            var scopes = new List<Dictionary<string, PackageLockDependency>>();
            if (hoistedTree != null)
            {
                scopes.Add(hoistedTree);
            }

            scopes.Add(installedTree ?? new Dictionary<string, PackageLockDependency>());

            foreach (var (name, _) in manifest.Dependencies.EmptyIfNull())
            {
                Visit(name, scopes, true, false, packages, expanded);
            }

            foreach (var (name, _) in manifest.DevDependencies.EmptyIfNull())
            {
                Visit(name, scopes, true, true, packages, expanded);
            }

            return packages.Values.ToList();
        }

        public static List<ResolvedDependencyV1> ToResolvedDependencies(IReadOnlyCollection<NpmPackageNode> packages)
        {
            var records = packages.ToDictionary(package => package, package =>
                ResolvedDependencyCreatorV1.CreateNpm(package.Name, package.Version, package.IsDirect, package.IsDevelopment, package.Resolved));
            foreach (var (package, record) in records)
            {
                package.Children.ForEach(child => record.AddChild(records[child].Id));
            }

            return records.Values.ToList();
        }

        /// <summary>
        /// Each record carries its children's ids before it is added, as the tree builder matches
        /// a record by its content; the links are made once every record is in.
        /// </summary>
        public static void AddDependencies(IDependencyResolutionService dependencyResolutionService, IReadOnlyCollection<NpmPackageNode> packages)
        {
            var records = packages.ToDictionary(package => package, package =>
                ResolvedDependencyCreatorV2.CreateNpm(System.Guid.NewGuid(), package.Name, package.Version, package.IsDirect, package.IsDevelopment, package.Resolved));
            foreach (var (package, record) in records)
            {
                record.Children.AddRange(package.Children.Select(child => new ChildDependencyId(child.Name, child.Version)));
                dependencyResolutionService.AddDependency(record);
            }

            foreach (var (package, record) in records)
            {
                package.Children.ForEach(child => dependencyResolutionService.AddChildDependency(record, records[child]));
            }
        }

        /// <summary>
        /// A package that the tree lists without a version (missing from node_modules) is looked
        /// for further out; one found nowhere is left out.
        /// </summary>
        private static NpmPackageNode Visit(string name, IReadOnlyList<Dictionary<string, PackageLockDependency>> scopes,
            bool isDirect, bool isDevelopment, Dictionary<string, NpmPackageNode> packages, HashSet<string> expanded)
        {
            PackageLockDependency dependency = null;
            for (var i = scopes.Count - 1; i >= 0 && dependency?.Version == null; i--)
            {
                dependency = scopes[i].GetValueOrDefault(name);
            }

            if (dependency?.Version == null)
            {
                return null;
            }

            var key = $"{name}@{dependency.Version}";
            if (!packages.TryGetValue(key, out var package))
            {
                package = new NpmPackageNode(name, dependency.Version, dependency.Resolved, isDirect, isDevelopment);
                packages.Add(key, package);
            }

            package.IsDirect |= isDirect;

            // `npm ls` lists a package's children in full once only, so a package is expanded at
            // the first occurrence that has children; the set also ends cycles.
            var childNames = dependency.Requires?.Keys.ToList() ?? dependency.Dependencies?.Keys.ToList();
            if (childNames.IsNullOrEmpty() || !expanded.Add(key))
            {
                return package;
            }

            var childScopes = dependency.Dependencies == null ? scopes : scopes.Append(dependency.Dependencies).ToList();
            foreach (var childName in childNames)
            {
                var child = Visit(childName, childScopes, false, isDevelopment, packages, expanded);
                if (child != null && !package.Children.Contains(child))
                {
                    package.Children.Add(child);
                }
            }

            return package;
        }
    }
}
