/*
 * Describes one parsed text-tree row: its Hierarchy level, a settable ignore flag, and conversion
 * to a V1 or V2 resolved dependency marked direct or not.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.TextTreeParser
{
    public interface ITextTreeRow
    {
        bool ShouldBeIgnored { get; set; }
        int Hierarchy { get; set; }
        ResolvedDependencyV1 ToResolvedDependency(bool isDirect);
        ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect);
    }
}
