/*
 * Exposes a NEST Elastic client along with excluded tenants and the environment.
 */
using Nest;

namespace Peldera.SourceResolver.ElasticClient;

public interface IScaElasticClient
{
    IElasticClient ElasticClient { get; }
    IEnumerable<string> ExcludedTenants { get; }
    string Environment { get; }
}
