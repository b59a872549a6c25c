namespace Peldera.SourceResolver.Infrastructure.FeatureFlags
{
    /// <summary>
    /// Holds the feature flags of the tenant whose scan runs in the current flow.
    /// </summary>
    public interface IFeatureFlagsProvider
    {
        void SetFeatureFlags(string tenantId);

        IFeatureFlags GetFeatureFlags();
    }
}
