/*
 * Contract that turns a layer path into a distribution string.
 */
namespace Peldera.SourceResolver.Docker.DistributionExtractor
{
    public interface IDistributionExtractor
    {
        string GetDistribution(string layerPath);
    }
}
