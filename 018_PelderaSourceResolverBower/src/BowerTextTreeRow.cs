using System;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Bower
{
    /// <summary>
    /// One line of bower-dependency-tree's text tree: the tree drawing, two columns a level, then
    /// "name#version", then any remarks.
    /// </summary>
    public sealed class BowerTextTreeRow : ITextTreeRow
    {
        private static readonly Regex RowRegex = new(@"^(?<prefix>[\s│├└─┬]*)(?<name>[^\s#]+)#(?<version>\S+)");

        public string Name { get; }
        public string Version { get; }
        public bool ShouldBeIgnored { get; set; }
        public int Hierarchy { get; set; }

        public BowerTextTreeRow(string name, string version, int hierarchy)
        {
            Name = name;
            Version = version;
            Hierarchy = hierarchy;
        }

        /// <summary>
        /// The row that the line holds, or null when the line is no row of the tree.
        /// </summary>
        public static BowerTextTreeRow Parse(string line)
        {
            var match = RowRegex.Match(line);
            return match.Success
                ? new BowerTextTreeRow(match.Groups["name"].Value, match.Groups["version"].Value, match.Groups["prefix"].Length / 2)
                : null;
        }

        public ResolvedDependencyV1 ToResolvedDependency(bool isDirect) =>
            ResolvedDependencyCreatorV1.CreateBower(Name, Version, isDirect);

        public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect) =>
            ResolvedDependencyCreatorV2.CreateBower(Guid.NewGuid(), Name, Version, isDirect);
    }
}
