/*
 * Answers whether potential private packages are enabled by reading the flag from the provider on
 * each call, so it follows the current flow's flags.
 */
namespace Peldera.SourceResolver.Infrastructure.FeatureFlags
{
    public sealed class CustomFeatureFlagsEvaluator : ICustomFeatureFlagsEvaluator
    {
        private readonly IFeatureFlagsProvider _featureFlagsProvider;

        public CustomFeatureFlagsEvaluator(IFeatureFlagsProvider featureFlagsProvider)
        {
            _featureFlagsProvider = featureFlagsProvider;
        }

        public bool IsPotentialPrivatePackagesEnabled() =>
            _featureFlagsProvider.GetFeatureFlags().PotentialPrivatePackagesEnabled;
    }
}
