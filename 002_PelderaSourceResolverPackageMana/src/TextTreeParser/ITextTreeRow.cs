/*
 * A parsed text-tree row with a depth and an ignore flag, convertible to a ResolvedDependencyV2
 * once told whether it is direct.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.TextTreeParser
{
    public interface ITextTreeRow
    {
        bool ShouldBeIgnored { get; set; }
        int Hierarchy { get; set; }

        ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect);
    }
}
