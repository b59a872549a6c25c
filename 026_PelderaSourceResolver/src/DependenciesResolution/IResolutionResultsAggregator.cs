/*
 * Declares how analyzed files and per-manifest resolution results are combined into a single
 * source resolver result.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.DependenciesResolution
{
    public interface IResolutionResultsAggregator
    {
        SourceResolverResult BuildSourceResolverResult(IEnumerable<FileMetadata> analyzedFiles,
            IEnumerable<PackageManagerResolutionResults> results);
    }
}
