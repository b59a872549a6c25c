/*
 * Parses package-lock.json text with Json.NET into a PackageLockFile. When the parsed
 * "dependencies" tree is empty and a "packages" object is present, it rebuilds that tree from the
 * flat package paths, so callers read one nested shape whatever the lock version.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Peldera.SourceResolver.Npm.FileModel;
using Peldera.SourceResolver.Npm.Models;

namespace Peldera.SourceResolver.Npm.Util
{
    /// <summary>
    /// Reads package-lock.json. Lock files of version 1 and 2 hold the "dependencies" tree;
    /// version 3 (npm 9 and later) holds only the flat "packages" map, whose "node_modules/a" and
    /// "node_modules/a/node_modules/b" paths fill the same tree here.
    /// </summary>
    public static class PackageLockReader
    {
        private const string ModulesFolder = "node_modules/";

        public static PackageLockFile Read(string content)
        {
            var json = JObject.Parse(content);
            var lockFile = json.ToObject<PackageLockFile>();
            // A lock file that already has a "dependencies" tree is returned as parsed, even if it
            // also has "packages"; the flat map is used only when the tree is empty.
            if (lockFile.Dependencies.Count == 0 && json["packages"] is JObject packages)
            {
                FillFromPackages(lockFile.Dependencies, packages);
            }

            return lockFile;
        }

        /// <summary>
        /// The root entry ("") and workspace folders are not installed packages and are skipped.
        /// </summary>
        private static void FillFromPackages(Dictionary<string, PackageLockDependency> dependencies, JObject packages)
        {
            foreach (var (path, package) in packages)
            {
                if (!path.StartsWith(ModulesFolder))
                {
                    continue;
                }

                // Example: "node_modules/a/node_modules/@s/b" loses its prefix to give
                // "a/node_modules/@s/b", which splits into ["a", "@s/b"]. A scoped name keeps its
                // inner slash because only "/node_modules/" splits.
                var names = path.Substring(ModulesFolder.Length).Split("/" + ModulesFolder);
                var level = dependencies;
                foreach (var parentName in names.SkipLast(1))
                {
                    // A parent reached before its own entry is created empty here and filled when
                    // its path comes up; ??= keeps a child map that already exists.
                    level = GetOrAdd(level, parentName).Dependencies ??= new Dictionary<string, PackageLockDependency>();
                }

                // GetOrAdd returns an entry made earlier as a parent, so filling it keeps the
                // children already attached.
                var dependency = GetOrAdd(level, names.Last());
                dependency.Version = (string)package["version"];
                dependency.Resolved = (string)package["resolved"];
                dependency.Requires = new Dictionary<string, string>();
                // Requires is replaced, not merged. A name in both sections keeps the
                // optionalDependencies range because that section is read second.
                foreach (var section in new[] { "dependencies", "optionalDependencies" })
                {
                    foreach (var (name, range) in package[section] as JObject ?? new JObject())
                    {
                        dependency.Requires[name] = (string)range;
                    }
                }
            }
        }

        private static PackageLockDependency GetOrAdd(Dictionary<string, PackageLockDependency> level, string name)
        {
            if (!level.TryGetValue(name, out var dependency))
            {
                dependency = new PackageLockDependency();
                level.Add(name, dependency);
            }

            return dependency;
        }
    }
}
