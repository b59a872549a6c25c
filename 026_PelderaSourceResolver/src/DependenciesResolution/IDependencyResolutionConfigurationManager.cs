/*
 * Declares how dependency resolution is configured: a file pattern covering every file resolvers
 * need, and an asynchronous step that turns workspace-relative paths, scan arguments and a base
 * directory into a per-file resolution configuration.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.DependenciesResolution
{
    public interface IDependencyResolutionConfigurationManager
    {
        ScanFilePattern GetAllResolverRequiredFilesPattern();

        Task<DependencyResolutionConfiguration> GenerateDependencyResolutionConfiguration(
            IReadOnlyCollection<string> relativeFilePaths,
            ScanArguments scanArguments,
            string baseDirectory
        );
    }
}
