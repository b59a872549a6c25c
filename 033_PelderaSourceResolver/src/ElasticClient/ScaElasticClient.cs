/*
 * Builds an optional Elasticsearch client from configuration and exposes it together with the
 * environment name and the list of excluded tenants. The client is created only when host,
 * username and password are all non-empty, so consumers must handle a null ElasticClient.
 */
using Peldera.Infra;
using Nest;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

namespace Peldera.SourceResolver.ElasticClient;

[ExcludeFromCodeCoverage]
public class ScaElasticClient : IScaElasticClient
{
    public IElasticClient? ElasticClient { get; }
    public string Environment { get; }
    public IEnumerable<string> ExcludedTenants { get; }

    public ScaElasticClient(IElasticConfig elasticConfig)
    {
        if (!elasticConfig.ElasticHost.IsNullOrEmpty() && !elasticConfig.ElasticUsername.IsNullOrEmpty() &&
            !elasticConfig.ElasticPassword.IsNullOrEmpty())
        {
            ElasticClient = GetElasticClient(elasticConfig);
        }

        Environment = elasticConfig.Environment;
        // Splits on commas and trims each entry, so "t1, t2" yields "t1" and "t2"; Select is
        // deferred and re-runs on each enumeration.
        ExcludedTenants = elasticConfig.ExcludedTenants.Split(',').Select(p => p.Trim());
    }

    private static IElasticClient GetElasticClient(IElasticConfig elasticConfig)
    {
        var uri = elasticConfig.ElasticHost;
        // A bare host such as "es.local:9200" is not an absolute URI, so it gets an https scheme
        // prefixed.
        if (!Uri.IsWellFormedUriString(uri, UriKind.Absolute))
        {
            uri = $"https://{elasticConfig.ElasticHost}";
        }

        var settings = new ConnectionSettings(new Uri(uri))
            .DefaultIndex("metrics*")
            .EnableDebugMode()
            .BasicAuthentication(elasticConfig.ElasticUsername, elasticConfig.ElasticPassword);
        return new Nest.ElasticClient(settings);
    }
}
