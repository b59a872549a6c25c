using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.FeatureFlags
{
    /// <summary>
    /// The switches of a scan. Each is read from the environment variable of its name and is off
    /// (0 for the TTL) when unset.
    /// </summary>
    public interface IFeatureFlags
    {
        [ConfigurationOptions(AllowDefault = true)]
        bool UseQuickAnalysis { get; }

        [ConfigurationOptions(AllowDefault = true)]
        bool RegistriesConfigurationEnabled { get; }

        [ConfigurationOptions(AllowDefault = true)]
        bool ScaSecureSandbox { get; }

        [ConfigurationOptions(AllowDefault = true)]
        bool ScaObfuscationEnabled { get; }

        [ConfigurationOptions(AllowDefault = true)]
        bool DeltaScanEnabled { get; }

        /// <summary>
        /// Days a delta-scan reference is kept; 0 leaves it to the configuration.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true)]
        int DeltaScanTtl { get; }

        [ConfigurationOptions(AllowDefault = true)]
        bool PotentialPrivatePackagesEnabled { get; }
    }
}
