/*
 * Combines the start time, analyzed files, resolution results, delta-scan flag and reference scan
 * id into one source resolver result.
 */
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.DependenciesResolution;

public interface IResolutionResultsAggregator
{
    SourceResolverResult BuildSourceResolverResult(DateTime startTime,
        IReadOnlyCollection<FileMetadata> analyzedFiles,
        ICollection<PackageManagerResolutionResults> results,
        bool deltaScan, Guid deltaScanReferenceScanId);
}
