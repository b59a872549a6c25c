/*
 * Maven service result that may carry a new-tree resolution service; the dependency count comes
 * from ending that service's resolution when one is set, and from the flat Dependencies list
 * otherwise.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Maven;

public sealed class MavenDependencyServiceResolutionResult: DependencyServiceResolutionResult<ResolvedDependency>
{
    public IDependencyResolutionService DependencyResolutionService { get; init; }
    
    public int GetDependencyCount()
    {
        return DependencyResolutionService?.EndDependencyResolution().GetDependenciesCount() ?? Dependencies.Count;
    }
}
