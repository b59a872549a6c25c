/*
 * Turns the text of an sbt dependency graph in dot form into a flat list of rows. Each row carries
 * an organization, name, version, dev flag and depth. Parse first scans every edge line into a map
 * of nodes keyed by their quoted text, plus a list of direct dependencies. It then walks that
 * graph depth first from the direct ones and emits rows in tree order. Each row can later be
 * converted into the domain's resolved dependency objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Sbt.Models
{
    public sealed class SbtTextTreeRow : ITextTreeRow
    {
        /// <summary>
        /// Matches one edge line such as "a:b:1" -&gt; "c:d:2" followed by a newline. The line
        /// needs leading whitespace and the closing newline. An optional bracketed part after the
        /// target is captured as evicted.
        /// </summary>
        private const string DiscardUnnecessaryLinesRegex = @"\s+""(?<source>.*)""\s+->\s+""(?<target>.*)""(\s+(?<evicted>\[.*\]))*\n";

        public SbtTextTreeRow(string organization, string name, string version, bool development, int hierarchy)
        {
            Name = name;
            Version = version;
            Hierarchy = hierarchy;
            Development = development;
            Organization = organization;
        }

        private SbtTextTreeRow()
        {
        }

        private string Organization { get; set; }
        private string Name { get; set; }
        private string Version { get; set; }
        private bool Development { get; set; }
        public int Hierarchy { get; set; }
        public bool ShouldBeIgnored { get; set; }

        public ResolvedDependencyV1 ToResolvedDependency(bool isDirect) => ResolvedDependencyCreatorV1.CreateSbt(Organization, Name, Version, isDirect, Development);

        /// <summary>
        /// Each call makes a fresh Guid, so two calls on the same row yield different identifiers.
        /// </summary>
        public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect) => ResolvedDependencyCreatorV2.CreateSbt(Guid.NewGuid(), Organization, Name, Version, isDirect, Development);

        /// <summary>
        /// Builds the rows for one dot file's text, and the result is never marked partial. Text
        /// with no matching edge line gives an empty list.
        /// </summary>
        public static DependencyServiceResolutionResult<SbtTextTreeRow> Parse(string rawOutput)
        {
            List<SbtDependency> directDependencies = new List<SbtDependency>();
            Dictionary<string, SbtDependency> allDependencies = new Dictionary<string, SbtDependency>();

            ParseFileOutputToObjects(allDependencies, directDependencies, rawOutput);

            return new DependencyServiceResolutionResult<SbtTextTreeRow>
            {
                Dependencies = BuildSbtTextTree(allDependencies, directDependencies),
                IsPartialResult = false
            };
        }


        private static void ParseFileOutputToObjects(IDictionary<string, SbtDependency> allDependencies, ICollection<SbtDependency> directDependencies, string rawOutput)
        {
            string previousSourceValue = string.Empty;
            foreach (Match fileMatch in Regex.Matches(rawOutput, DiscardUnnecessaryLinesRegex))
            {
                string sourceValue = fileMatch.Groups["source"].Value;
                string targetValue = fileMatch.Groups["target"].Value;
                string evictedValue = fileMatch.Groups["evicted"].Value;

                // The first edge's source is taken as the project root and stored. Every later
                // edge from that same source is a direct dependency, even after other edges. For
                // example, with "r:app:1" -> "o:lib:1" then "o:lib:1" -> "o:dep:2", lib becomes
                // direct and dep becomes lib's child.
                if (string.IsNullOrEmpty(previousSourceValue) || sourceValue == previousSourceValue) // in this case we found a direct dependency
                {
                    SbtDependency targetDependency = CreateIfNotExists(allDependencies, targetValue);
                    directDependencies.Add(targetDependency);
                    previousSourceValue = sourceValue;
                }
                else
                {
                    SbtDependency sourceDependency = CreateIfNotExists(allDependencies, sourceValue);
                    // The flag is overwritten on each edge from this source, so the last edge line
                    // read for it decides whether it counts as evicted.
                    sourceDependency.Evicted = !string.IsNullOrEmpty(evictedValue);

                    SbtDependency targetDependency = CreateIfNotExists(allDependencies, targetValue);
                    sourceDependency.Children.Add(targetDependency);
                }
            }
        }

        /// <summary>
        /// Depth first walk. parentHierarchy starts at -1 so direct dependencies land at level 0. A
        /// node reached from several parents is emitted under each of them, because nodes are
        /// shared through the map.
        /// </summary>
        private static IReadOnlyCollection<SbtTextTreeRow> BuildSbtTextTree(IDictionary<string, SbtDependency> allDependencies,
            IEnumerable<SbtDependency> dependencies, int parentHierarchy = -1)
        {
            List<SbtTextTreeRow> sbtTextTree = new List<SbtTextTreeRow>();
            foreach (SbtDependency dependency in dependencies)
            {
                // Looks the node up again by its text so that the stored children and eviction
                // flag are used.
                SbtDependency currentDependency = CreateIfNotExists(allDependencies, dependency.Text);
                int remainHierarchy = parentHierarchy;

                // An evicted node emits no row and keeps the parent's level, so its children take
                // its place. For example, with a parent at 0 and an evicted child, the grandchild
                // is emitted at 1.
                if (!currentDependency.Evicted)
                {
                    remainHierarchy++;

                    sbtTextTree.Add(CreateSbtTextTreeRow(dependency.Text, remainHierarchy));
                }
                sbtTextTree.AddRange(
                    BuildSbtTextTree(allDependencies, currentDependency.Children, remainHierarchy)
                );
            }

            return sbtTextTree;
        }

        /// <summary>
        /// Returns the one shared node for a given text and creates it on first sight, so every
        /// edge naming the same coordinate attaches to a single node.
        /// </summary>
        private static SbtDependency CreateIfNotExists(IDictionary<string, SbtDependency> map,
            string dependency)
        {
            if (map.TryGetValue(dependency, out SbtDependency current))
                return current;

            current = new SbtDependency(dependency);
            map.TryAdd(dependency, current);

            return current;
        }

        /// <summary>
        /// Splits organization:name:version on colons, and missing parts become empty strings, so
        /// "o:lib" gives an empty version. Rows built here start with Development false.
        /// </summary>
        private static SbtTextTreeRow CreateSbtTextTreeRow(string dependency, int hierarchy)
        {
            string[] parsedDependencies = dependency.Split(":");
            return new SbtTextTreeRow
            {
                Hierarchy = hierarchy,
                Name = parsedDependencies.ElementAtOrDefault(1)?.Trim() ?? string.Empty,
                Version = parsedDependencies.ElementAtOrDefault(2)?.Trim() ?? string.Empty,
                Organization = parsedDependencies.ElementAtOrDefault(0)?.Trim() ?? string.Empty
            };
        }

        /// <summary>
        /// Equality on organization, name and version only. Depth and the dev flag are ignored, and
        /// null is never equal.
        /// </summary>
        public bool Compare(SbtTextTreeRow obj)
        {
            return obj != null &&
                   Name == obj.Name &&
                   Organization == obj.Organization &&
                   Version == obj.Version;
        }

        public void SetAsDevDependency() => Development = true;

        /// <summary>
        /// Graph node used only while parsing. Text is the quoted coordinate and also its key in
        /// the map.
        /// </summary>
        internal sealed class SbtDependency
        {
            public SbtDependency(string name)
            {
                Text = name;
                Evicted = false;
                Children = new List<SbtDependency>();
            }

            public string Text { get; }
            public bool Evicted { get; set; }
            public List<SbtDependency> Children { get; }
        }
    }
}
