/*
 * Settings for the Elastic client, each marked to allow a default. Environment and ExcludedTenants
 * have string defaults, while host, username and password default to null.
 */
using Peldera.Infra;

namespace Peldera.SourceResolver.ElasticClient;

public interface IElasticConfig
{
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "PPE")]
    string? Environment { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = null)]
    string? ElasticHost { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = null)]
    string? ElasticUsername { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = null)]
    string? ElasticPassword { get; }
    
    /// <summary>
    /// The default is a single comma-separated string, not a list.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "17,1115")]
    string? ExcludedTenants { get; }
}
