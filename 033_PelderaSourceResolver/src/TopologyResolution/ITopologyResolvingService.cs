/*
 * Declares one asynchronous operation that turns a single topology resolve parameter set into a
 * topology result.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.TopologyResolution;

namespace Peldera.SourceResolver.TopologyResolution;

public interface ITopologyResolvingService
{
    Task<TopologyResult> ResolveTopologyConfig(ITopologyResolveParams config);
}
