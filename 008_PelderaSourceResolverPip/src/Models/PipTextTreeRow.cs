using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Pip.Models
{
    /// <summary>
    /// One row of the pipdeptree text tree: a top-level package as "name==version", and each
    /// requirement below it as "- name [required: spec, installed: version]", indented by two
    /// spaces a level.
    /// </summary>
    public sealed class PipTextTreeRow : ITextTreeRow
    {
        private static readonly Regex TopLevelRow = new("^(?<name>[^\\s=]+)==(?<version>\\S+)$");

        private static readonly Regex RequirementRow =
            new("^(?<indent>\\s*)- (?<name>\\S+) \\[required: .*, installed: (?<version>[^\\]]+)\\]$");

        /// <summary>
        /// The version pipdeptree prints for a requirement that is not installed.
        /// </summary>
        private const string NotInstalledVersion = "?";

        public string Name { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// 0 for a top-level package, one more for each level below it.
        /// </summary>
        public int Hierarchy { get; set; }

        /// <summary>
        /// True for a requirement that is not installed: it has no version to report.
        /// </summary>
        public bool ShouldBeIgnored { get; set; }

        public ResolvedDependencyV1 ToResolvedDependency(bool isDirect) =>
            ResolvedDependencyCreatorV1.CreatePip(Name, Version, isDirect);

        public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect) =>
            ResolvedDependencyCreatorV2.CreatePip(Guid.NewGuid(), Name, Version, isDirect);

        /// <summary>
        /// The rows of pipdeptree's output in order; lines of any other form are skipped.
        /// </summary>
        public static IReadOnlyCollection<PipTextTreeRow> Parse(string output)
        {
            var rows = new List<PipTextTreeRow>();
            foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')))
            {
                var topLevel = TopLevelRow.Match(line);
                if (topLevel.Success)
                {
                    rows.Add(new PipTextTreeRow { Name = topLevel.Groups["name"].Value, Version = topLevel.Groups["version"].Value });
                    continue;
                }

                var requirement = RequirementRow.Match(line);
                if (requirement.Success)
                {
                    var version = requirement.Groups["version"].Value;
                    rows.Add(new PipTextTreeRow
                    {
                        Name = requirement.Groups["name"].Value,
                        Version = version,
                        Hierarchy = requirement.Groups["indent"].Length / 2,
                        ShouldBeIgnored = version == NotInstalledVersion
                    });
                }
            }

            return rows;
        }
    }
}
