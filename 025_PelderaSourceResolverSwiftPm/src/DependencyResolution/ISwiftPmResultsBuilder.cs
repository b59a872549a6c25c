/*
 * Builds a dependency resolution result for a manifest path in each outcome: not to be resolved,
 * failed with a message, parsed from command output, or SwiftPM not available with a message.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution
{
    public interface ISwiftPmResultsBuilder
    {
        DependencyResolutionResult GetShouldNotBeResolvedResult(string manifestFileRelativePath);
        DependencyResolutionResult GetFailedResult(string manifestFileRelativePath, string errorMessage);
        DependencyResolutionResult GetResolutionResults(string manifestFileRelativePath, string commandOutput);
        DependencyResolutionResult GetSwiftPmNotAvailableResult(string manifestFileRelativePath, string errorMessage);
    }
}
