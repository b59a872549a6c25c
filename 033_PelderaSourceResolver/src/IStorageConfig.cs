using Peldera.Infra;

namespace Peldera.SourceResolver;

/// <summary>
/// Settings for storing command output; storage is off unless it is configured.
/// </summary>
public interface IStorageConfig
{
    [ConfigurationOptions(DefaultValue = false, AllowDefault = true)]
    public bool EnableCommandOutputStorage { get; set; }
}
