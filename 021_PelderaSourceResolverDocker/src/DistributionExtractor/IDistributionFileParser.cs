/*
 * Contract for a parser that reads one distribution from a layer's files.
 */
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Docker.DistributionExtractor
{
    public interface IDistributionFileParser
    {
        DistributionDto ParseDistribution(string layerPath);
    }
}
