using System.Threading;
using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.FeatureFlags
{
    /// <summary>
    /// Reads the flags from environment variables, the same for every tenant. Until
    /// SetFeatureFlags runs in a flow, that flow gets them too.
    /// </summary>
    public sealed class FeatureFlagsProvider : IFeatureFlagsProvider
    {
        private readonly AsyncLocal<IFeatureFlags> _featureFlags = new();

        public void SetFeatureFlags(string tenantId)
        {
            _featureFlags.Value = ConfigurationProvider.LoadFromEnvironmentVariables<IFeatureFlags>();
        }

        public IFeatureFlags GetFeatureFlags() =>
            _featureFlags.Value ?? ConfigurationProvider.LoadFromEnvironmentVariables<IFeatureFlags>();
    }
}
