/*
 * Reads a yarn v1 lock file line by line, splits it into entry blocks, and turns each block into a
 * YarnPackageLockDependency keyed by its header. ParseFile does the grouping and the version
 * check. ParsePackageString reads a block's fields. ParseDependencies rewrites indented child rows
 * into name@range strings that match the header aliases. The prod, dev and direct flags stay false
 * here; the provider sets them later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Infra;

namespace Peldera.SourceResolver.Yarn.DependencyProvider
{
    /// <summary>
    /// One lock entry; the flags are mutable so they can be filled in after parsing.
    /// </summary>
    public sealed class YarnPackageLockDependency
    {
        public YarnPackageLockDependency()
        {
            IsDevelopment = false;
            IsProd = false;
            // A fresh Guid per entry gives each parsed entry a distinct node identity for the
            // records and child links built from it.
            NodeId = Guid.NewGuid();
        }

        public Guid NodeId { get; }
        public string Version { get; set; }
        public string Resolved { get; set; }
        public string Integrity { get; set; }
        public bool IsDirect { get; set; }
        public bool IsProd { get; set; }
        public bool IsDevelopment { get; set; }
        public List<string> Dependencies { get; set; }
        public List<string> OptionalDependencies { get; set; }

        /// <summary>
        /// Regular then optional children, copied into a new list on each read; either source list
        /// may be null.
        /// </summary>
        public IEnumerable<string> AllDependencies => Dependencies.EmptyIfNull().Concat(OptionalDependencies.EmptyIfNull()).ToList();
    }

    public static class YarnLockParser
    {
        private const string PackageVersionChildPattern = "^    \"?(?<package>[^\"]*)\"? \"(?<version>.*)\"$";
        private const string PackageVersionChildReplacePattern = "${package}@${version}";

        public static Dictionary<string, YarnPackageLockDependency> ParseFile(string lockFilePath)
        {
            using (var reader = new StreamReader(lockFilePath))
            {
                string? row;
                var dependencies = new Dictionary<string, YarnPackageLockDependency>();

                // The first line is discarded unread; an empty file, or one with a single line,
                // yields no entries.
                if (reader.ReadLine() == null)
                {
                    return dependencies;
                }

                if ((row = reader.ReadLine()) == null)
                {
                    return dependencies;
                }

                // Only the exact v1 header on the second line is accepted; any other text throws.
                if (row.Equals("# yarn lockfile v1") == false)
                {
                    throw new Exception("yarn lockfile is in a non supported version: " + row);
                }

                var packageStrings = new List<string>();
                while ((row = reader.ReadLine()) != null)
                {
                    // A blank row closes the current block; consecutive blank rows only clear an
                    // already empty list.
                    if (row == string.Empty)
                    {
                        if (packageStrings.Count > 0)
                        {
                            ParsePackageString(packageStrings, dependencies);
                        }

                        packageStrings.Clear();
                        continue;
                    }

                    // A non-indented row also closes an open block.
                    if (packageStrings.Count > 0 && row.StartsWith(" ") == false)
                    {
                        ParsePackageString(packageStrings, dependencies);
                        packageStrings.Clear();
                        continue;
                    }

                    packageStrings.Add(row);
                }

                // Flushes the last block when the file does not end with a blank row.
                if (packageStrings.Any())
                {
                    ParsePackageString(packageStrings, dependencies);
                }

                return dependencies;
            }
        }

        private static void ParsePackageString(IList<string> packageRows, IDictionary<string, YarnPackageLockDependency> dependencies)
        {
            var dependency = new YarnPackageLockDependency();
            // Quotes and the trailing colon are removed, so '"a@^1", "a@^1.2":' becomes 'a@^1,
            // a@^1.2'.
            var packageName = packageRows[0].Replace("\"", "").TrimEnd(':');

            for (int i = 1; i < packageRows.Count; i++)
            {
                // Quotes are stripped before matching, so '  version "1.2.3"' yields 1.2.3 as its
                // last space-separated token.
                var row = packageRows[i].Replace("\"", "");

                if (row.StartsWith("  version"))
                {
                    dependency.Version = row.Split(" ").Last();
                    continue;
                }

                if (row.StartsWith("  resolved"))
                {
                    dependency.Resolved = row.Split(" ").Last();
                    continue;
                }

                if (row.StartsWith("  integrity"))
                {
                    dependency.Integrity = row.Split(" ").Last();
                    continue;
                }

                if (row.StartsWith("  dependencies:"))
                {
                    // Passes every remaining row; ParseDependencies stops at the first row not
                    // indented by four spaces, and i then skips the rows it consumed.
                    var dependencyStrings = packageRows.Skip(i + 1).ToList();
                    dependency.Dependencies = ParseDependencies(dependencyStrings);
                    if (dependency.Dependencies is not null)
                    {
                        i += dependency.Dependencies.Count;
                    }

                    continue;
                }

                if (row.StartsWith("  optionalDependencies:"))
                {
                    var dependencyStrings = packageRows.Skip(i + 1).ToList();
                    dependency.OptionalDependencies = ParseDependencies(dependencyStrings);
                    if (dependency.OptionalDependencies is not null)
                    {
                        i += dependency.OptionalDependencies.Count;
                    }

                    continue;
                }
            }

            // A repeated header overwrites the earlier entry.
            dependencies[packageName] = dependency;
        }

        /// <summary>
        /// Rows that do not match the pattern are only trimmed, not rewritten.
        /// </summary>
        private static List<string>? ParseDependencies(IList<string> packageRows)
        {
            var result = new List<string>();
            foreach (var row in packageRows)
            {
                if (row.StartsWith("    ") == false)
                {
                    return result;
                }
                result.Add(Regex.Replace(row, PackageVersionChildPattern, PackageVersionChildReplacePattern, RegexOptions.Compiled).Trim());
            }

            return result;
        }
    }
}
