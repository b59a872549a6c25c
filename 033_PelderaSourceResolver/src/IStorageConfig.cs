using Peldera.Infra;

namespace Peldera.SourceResolver;

/// <summary>
/// Settings for storing command output; storage is off unless it is configured.
/// </summary>
public interface IStorageConfig
{
    [ConfigurationOptions(DefaultValue = false, AllowDefault = true)]
    public bool EnableCommandOutputStorage { get; set; }

    /// <summary>
    /// How long a pre-signed URL of stored results stays valid.
    /// </summary>
    [ConfigurationOptions(DefaultValue = 60, AllowDefault = true)]
    public int UrlValidityPeriodInMinutes { get; set; }
}
