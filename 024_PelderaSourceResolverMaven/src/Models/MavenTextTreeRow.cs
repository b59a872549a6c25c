/*
 * Parses the text output of mvn dependency:tree into rows, one per dependency line. Each row
 * records its coordinates, scope and indentation offset, and converts to a V1 or V2 resolved
 * dependency whose development flag comes from the scope. Parse drops the first line, then
 * ParseLine uses GetHierarchyLevel to find where the coordinates start.
 */
namespace Peldera.SourceResolver.Maven.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
    using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

    public sealed class MavenTextTreeRow : ITextTreeRow
    {
        /// <summary>
        /// Both prefixes are three characters long. GetHierarchyLevel relies on this when it adds
        /// the longest prefix length.
        /// </summary>
        private static readonly string[] MavenDependencyTreeDependencyOutputPrefix = { "+- ", @"\- " };

        private string ArtifactId { get; set; }

        private string GroupId { get; set; }

        private string Scope { get; set; }

        private string Version { get; set; }

        /// <summary>
        /// This is a character offset where the coordinates start, not a depth count. "+- " at
        /// column 0 gives 3, and "|  +- " gives 6.
        /// </summary>
        public int Hierarchy { get; set; }

        public bool ShouldBeIgnored { get; set; }

        public ResolvedDependencyV1 ToResolvedDependency(bool isDirect)
        {
            return ResolvedDependencyCreatorV1.CreateMaven(GroupId, ArtifactId, Version, isDirect,
                MavenResolution.IsDevelopmentScope(Scope));
        }

        public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect)
        {
            return ResolvedDependencyCreatorV2.CreateMaven(Guid.NewGuid(), GroupId, ArtifactId, Version, isDirect, MavenResolution.IsDevelopmentScope(Scope));
        }

        public static IReadOnlyCollection<MavenTextTreeRow> Parse(string rawOutput)
        {
           // Lines are split on "\n" and the platform newline, with empty entries removed. The
           // first line, which in mvn output is the root artifact, is skipped. Every other line
           // must carry a prefix.
           return rawOutput.Split(new[] { "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Skip(1)
                .Select((string outputLine) => ParseLine(outputLine)).ToList();
        }

        /// <summary>
        /// Expects group:artifact:type[:classifier]:version:scope after the prefix; the type and
        /// classifier tokens are skipped, and fewer than five tokens throws IndexOutOfRangeException.
        /// </summary>
        private static MavenTextTreeRow ParseLine(string outputLine)
        {
            int hierarchyLevel = GetHierarchyLevel(outputLine);
            var tokens = outputLine.Substring(hierarchyLevel).Split(":");

            // "g:a:jar:1.0:compile" has five tokens, giving version 1.0 and scope compile.
            // "g:a:jar:tests:1.0:test" has six, giving version 1.0 and scope test.
            return new MavenTextTreeRow
            {
                GroupId = tokens[0],
                ArtifactId = tokens[1],
                Version = tokens.Length > 5 ? tokens[4] : tokens[3],
                Scope = tokens.Length > 5 ? tokens[5] : tokens[4],
                Hierarchy = hierarchyLevel
            };
        }

        private static int GetHierarchyLevel(string outputLine)
        {
            // IndexOf returns -1 for an absent prefix, so Max picks the index of the one present.
            // If both appear, the later index wins.
            int dependencyBeginningIndex = MavenDependencyTreeDependencyOutputPrefix.Max(outputLine.IndexOf);
            if (dependencyBeginningIndex < 0)
            {
                throw new Exception(
                    $"Failed to parse maven raw dependency line. expected to start with one of: {string.Join(",", MavenDependencyTreeDependencyOutputPrefix)}" +
                    $". got: {outputLine}");
            }

            // For "|  \- g:a:jar:1.0:test" the prefix is found at 3, so the result is 6.
            return dependencyBeginningIndex + MavenDependencyTreeDependencyOutputPrefix.Max((f) => f.Length);
        }
    }
}
