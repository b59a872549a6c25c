/*
 * Declares two operations: joining every resolver's supported file patterns into one scan pattern,
 * and building a topology resolving configuration from relative file paths, scan arguments and a
 * base directory.
 */
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.TopologyResolution;

namespace Peldera.SourceResolver.TopologyResolution;

public interface ITopologyResolutionConfigurationManager
{
    ScanFilePattern GetAllResolverRequiredFilesPattern();

    Task<ITopologyResolvingConfiguration> GenerateTopologyResolutionConfiguration(
        IReadOnlyCollection<string> relativeFilePaths,
        IScanArguments scanArguments,
        string baseDirectory);
}
