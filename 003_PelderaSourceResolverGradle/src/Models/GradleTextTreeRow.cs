/*
 * Parses the text tree printed by Gradle's dependencies report into one row per dependency, and
 * converts each row into the domain's resolved-dependency models. Parse splits the output into
 * lines and cuts them into one block per configuration. It filters the blocks by included or
 * excluded scope names, drops empty or tree-less blocks, and parses each remaining line into a new
 * GradleTextTreeRow. Each row carries group, artifact, version, its indentation depth as
 * Hierarchy, and development and plugin flags taken from the configuration name. Parse leaves the
 * instance it is called on unchanged and returns fresh rows.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using Peldera.Infra;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Peldera.SourceResolver.Gradle.Models
{
    public sealed class GradleTextTreeRow : IGradleTextTreeRow
    {
        /// <summary>
        /// Tree-drawing characters that begin a dependency line; they are also trimmed from both
        /// ends of a line before its depth is measured.
        /// </summary>
        private readonly char[] _dependencyCharsPrefix = { '+', '|', '\\' };
        /// <summary>
        /// Any of these characters in a cleaned version marks a dynamic version or a range, such as
        /// "1.+" or "[1.0,2.0)", and the line is dropped.
        /// </summary>
        private readonly char[] _versionRangeDeclaration = { '+', '[', ']', '(', ')' };

        private string GroupId { get; set; }

        private string ArtifactId { get; set; }

        private string Version { get; set; }

        private bool Development { get; set; }

        private bool Plugin { get; set; }

        /// <summary>
        /// Character offset where the coordinates start after the tree prefix; see
        /// GetHierarchyLevel for the values.
        /// </summary>
        public int Hierarchy { get; set; }

        /// <summary>
        /// Set only for project-to-project lines, which are kept in the result instead of being
        /// dropped.
        /// </summary>
        public bool ShouldBeIgnored { get; set; }

        public ResolvedDependencyV1 ToResolvedDependency(bool isDirect)
        {
            return ResolvedDependencyCreatorV1.CreateGradle(GroupId, ArtifactId, Version, isDirect, Development, Plugin);
        }

        public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect)
        {
            // A new Guid is generated on every call, so converting the same row twice yields two
            // different identifiers.
            return ResolvedDependencyCreatorV2.CreateGradle(Guid.NewGuid(), Version, isDirect, Development, Plugin, ArtifactId, GroupId);
        }

        public DependencyServiceResolutionResult<IGradleTextTreeRow> Parse(string rawOutput, bool ignoreFailedDependencies,
            ICollection<string> excludedScopes = null, ICollection<string> includedScopes = null, ICollection<string> devDependenciesScopes = null,
            ICollection<string> pluginDependenciesScopes = null)
        {
            // Splitting on both "\n" and the platform newline gives the same lines whichever line
            // ending the output uses.
            var rowsUnderDependenciesStructure = rawOutput.Split(new [] {"\n", Environment.NewLine}, StringSplitOptions.None);

            var result = SplitGradleOutputByDependencyConfigurations(rowsUnderDependenciesStructure.ToList(), excludedScopes, includedScopes)
                .Where(deps => !ShouldIgnoreSection(deps.DependencyTextRows))
                .SelectMany(deps =>
                    deps.DependencyTextRows.Select(
                        dependencyRow => ParseSingleOutputLine(dependencyRow, deps.Group, ignoreFailedDependencies, devDependenciesScopes, pluginDependenciesScopes))
                        .Where(parseResult => parseResult.result != null))
                .Aggregate((isPartial: false, parsedDependencies: ImmutableList<IGradleTextTreeRow>.Empty), (result, rowResult) =>
                    (result.isPartial || rowResult.isPartial, result.parsedDependencies.Add(rowResult.result)));

            return new DependencyServiceResolutionResult<IGradleTextTreeRow>
            {
                Dependencies = result.parsedDependencies,
                IsPartialResult = result.isPartial
            };
        }

        private IEnumerable<GroupDependencies> SplitGradleOutputByDependencyConfigurations(
            IReadOnlyCollection<string> gradleOutput, ICollection<string> excludedScopes, ICollection<string> includedScopes)
        {
            var result = new List<GroupDependencies>(); 

            if (gradleOutput == null || gradleOutput.Count == 0)
            {
                return result;
            }

            if (excludedScopes == null)
            {
                excludedScopes = new List<string>();
            }

            if (includedScopes == null)
            {
                includedScopes = new List<string>();
            }

            // Output before the first tree line is skipped. The start is the configuration header
            // just above that line.
            var dependenciesStart = FindStartingIndex(gradleOutput);
            while (dependenciesStart < gradleOutput.Count)
            {
                // A block is the run of non-blank lines from the current position. Its first line
                // is the configuration header and the rest are tree rows.
                var lines = gradleOutput.Skip(dependenciesStart).TakeWhile(c => !c.IsNullOrWhitespace()).ToList();
                if (lines.Any())
                {
                    var configurationName = ParseConfigurationName(lines.First());
                    // A non-empty include list wins, and the exclude list is then ignored.
                    // Otherwise every configuration that is not excluded is kept. Names must match
                    // exactly.
                    if ((includedScopes.Count > 0 && includedScopes.Contains(configurationName)) || (!includedScopes.Any() && !excludedScopes.Contains(configurationName)))
                    {
                        result.Add(new GroupDependencies
                        {
                            Group = configurationName,
                            DependencyTextRows = lines.Skip(1).ToList()
                        });
                    }
                }
                // Skips the block and the blank line that ends it. A blank line at the current
                // position gives an empty block and advances by one. Later blocks of plain text
                // are collected too and are removed by ShouldIgnoreSection.
                dependenciesStart += lines.Count + 1;
            }

            return result;
        }

        private int FindStartingIndex(IReadOnlyCollection<string> gradleOutput)
        {
            var indices = gradleOutput.Select((line, index) => new { line, index })
                .Where(tuple => _dependencyCharsPrefix.Any(tuple.line.StartsWith))
                .Select(tuple => tuple.index);
            // If no line starts with a tree character, the count is returned and the split loop
            // never runs.
            return indices.Any() ? indices.First() - 1 : gradleOutput.Count; // -1 for the configuration declaration
        }

        /// <summary>
        /// A block is dropped when it has no rows, when its first row is "No dependencies", or when
        /// its first row has no "-- " connector, so a block of plain text is rejected.
        /// </summary>
        private bool ShouldIgnoreSection(IReadOnlyCollection<string> flatDependencies)
        {
            return
                flatDependencies.IsNullOrEmpty() ||
                flatDependencies.First().Equals("No dependencies") ||
                GetHierarchyLevel(flatDependencies.First().Trim()) < 0;
        }

        private (bool isPartial, IGradleTextTreeRow result) ParseSingleOutputLine(string flatDependencyLine, string dependencyGroup,
            bool ignoreFailedDependencies, ICollection<string> devDependenciesScopes, ICollection<string> pluginDependenciesScopes)
        {
            ExtractGradleDependencyProperties(flatDependencyLine, out var groupId, out var artifactId, out var version, out var hierarchyIndex, out var fail);

            if (pluginDependenciesScopes == null)
            {
                pluginDependenciesScopes = new List<string>();
            }
            var isPlugin = pluginDependenciesScopes.Contains(dependencyGroup);
            // Project lines skip the version checks: they get version "1", are flagged as
            // development and ShouldBeIgnored, and are never reported as failed.
            if (groupId.EqualsIgnoreCase("project"))
            {
                return (false, new GradleTextTreeRow
                {
                    GroupId = groupId,
                    ArtifactId = artifactId,
                    Version = "1",
                    Hierarchy = hierarchyIndex,
                    Development = true,
                    Plugin = isPlugin,
                    ShouldBeIgnored = true
                });
            }

            var isVersionRange = version.Any(c => _versionRangeDeclaration.Contains(c));

            // Lines without a version, including lines without ':', and dynamic versions yield
            // null and are filtered out in Parse. A range that Gradle resolved keeps its resolved
            // side: "a:b:[1.0,2.0) -> 1.5" gives "1.5".
            if (version.IsNullOrWhitespace() || isVersionRange)
            {
                return (false, null);
            }

            // A FAILED marker aborts the whole parse unless failures are ignored. In that case the
            // row is kept and the result is marked partial.
            if (fail && !ignoreFailedDependencies)
            {
                throw new PrivateArtifactoryInaccessibleException(
                    "Gradle failed to resolve " + groupId + " " + artifactId + " " + version, ResolvingModuleType.Gradle);
            }

            if (devDependenciesScopes == null)
            {
                devDependenciesScopes = new List<string>();
            }

            // Development is inferred case-insensitively from "test" or "development" in the
            // configuration name, such as testRuntimeClasspath, or from an exact match in the
            // supplied scopes.
            var isDevDependency = dependencyGroup.ToLower().Contains("test") || dependencyGroup.ToLower().Contains("development") || devDependenciesScopes.Contains(dependencyGroup);

            return (fail, new GradleTextTreeRow
            {
                GroupId = groupId,
                ArtifactId = artifactId,
                Version = version,
                Hierarchy = hierarchyIndex,
                Development = isDevDependency,
                Plugin = isPlugin
            });
        }

        /// <summary>
        /// Extract properties from flattenedDependency - example: "|    +--- group:name:version"
        /// </summary>
        private void ExtractGradleDependencyProperties(string flatDependencyLine,
            out string groupId, out string artifactId, out string version, out int hierarchyIndex, out bool fail)
        {
            // TrimEnd puts a trailing FAILED marker at the very end of the string, where the
            // EndsWith checks below look for it.
            var splitRow = flatDependencyLine.TrimEnd().Split(':');
            hierarchyIndex = GetHierarchyLevel(flatDependencyLine);
            // Example: "|    +--- com.google:guava:31.1" has depth 9. Its first part, trimmed of
            // prefix characters, is "    +--- com.google", and Substring(9) leaves "com.google".
            groupId = splitRow[0].Trim(_dependencyCharsPrefix).Substring(hierarchyIndex).Trim();
            artifactId = string.Empty;
            version = string.Empty;
            fail = false;
            if (splitRow.Length == 3)
            {
                artifactId = splitRow[1].Trim();
                // The last side of "->" is the version Gradle selected, so "1.0 -> 1.2 (*)" gives
                // "1.2" after CleanVersion.
                var oldAndNewVersion = splitRow[2].Split("->");
                if (oldAndNewVersion.Last().EndsWith("FAILED", StringComparison.OrdinalIgnoreCase))
                {
                    fail = true;
                }

                version = CleanVersion(oldAndNewVersion.Last());
            }
            else if (splitRow.Length < 2)
            {
                // ignore lines that contain no ':' separator
                return;
            }

            // Two-part lines such as "+--- a:b -> 1.2" carry the selected version after the arrow
            // in the second part. This step also runs for three-part lines, but it changes them
            // only if their second part contains "->".
            var versionsConfig = splitRow[1].Split("->");
            if (versionsConfig.Length == 2)
            {
                artifactId = versionsConfig[0].Trim();
                if (versionsConfig[1].EndsWith("FAILED", StringComparison.OrdinalIgnoreCase))
                {
                    fail = true;
                }

                version = CleanVersion(versionsConfig[1]);
            }

            // When the first part ends with "project", the whole second part becomes the artifact,
            // untrimmed.
            if (splitRow.Length == 2 && splitRow[0].EndsWith("project"))
            {
                artifactId = splitRow[1];
            }
        }

        private static string CleanVersion(string originalVersion)
        {
            // Strips Gradle's (n), (*) and (c) markers and the FAILED suffix, so " 1.2 (*)"
            // becomes "1.2".
            return originalVersion.Replace("(n)", "").Replace("(*)", "").Replace("(c)", "").Replace("FAILED",string.Empty).Trim();
        }

        private int GetHierarchyLevel(string flatDependencyLine)
        {
            // Top-level "+--- a:b:1" trims to "--- a:b:1", with "-- " at index 1, giving 4. One
            // level deeper, "|    +--- a:b:1" gives 9, so each level adds 5. A line without "-- "
            // gives -1.
            var firstArtifactCharacterIndex = flatDependencyLine.Trim(_dependencyCharsPrefix).IndexOf("-- ", StringComparison.Ordinal);
            return firstArtifactCharacterIndex < 0 ? firstArtifactCharacterIndex : firstArtifactCharacterIndex + "-- ".Length;
        }

        private static string ParseConfigurationName(string firstLine)
        {
            // "compileClasspath - Compile classpath for source set 'main'." yields
            // "compileClasspath". A header without " - ", or one that starts with it, is used
            // whole.
            var separatorIndex = firstLine.IndexOf(" - ", StringComparison.Ordinal);
            return separatorIndex < 1 ? firstLine : firstLine.Substring(0, separatorIndex);
        }

        /// <summary>
        /// One configuration block: its name and its tree rows, without the header line.
        /// </summary>
        private sealed class GroupDependencies
        {
            public string Group { get; set; }
            public IReadOnlyCollection<string> DependencyTextRows { get; set; }
        }
    }
}
