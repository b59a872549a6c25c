/*
 * Answers whether the potential-private-packages feature is switched on.
 */
namespace Peldera.SourceResolver.Infrastructure.FeatureFlags
{
    public interface ICustomFeatureFlagsEvaluator
    {
        bool IsPotentialPrivatePackagesEnabled();
    }
}
