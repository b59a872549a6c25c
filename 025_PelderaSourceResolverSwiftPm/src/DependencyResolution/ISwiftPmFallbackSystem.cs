/*
 * Builds a dependency resolution result for a manifest's relative path, recording diagnostics
 * under the given scan metadata scope.
 */
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution
{
    public interface ISwiftPmFallbackSystem
    {
        DependencyResolutionResult GetResolutionResults(IScanMetadataCollectionScope scope, string relativeFilePath);
    }
}
