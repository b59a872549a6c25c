using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.ScanResults;

/// <summary>
/// Stores a scan's evidences (manifests, fingerprints, warnings, dependencies) in the scan-results
/// service.
/// </summary>
public interface IScanResultsProvider
{
    Task StoreEvidencesAsync(Guid scanId, SourceResolverResult scanResult);

    Task StoreEvidencesDeltaScanAsync(Guid scanId, SourceResolverResult? scanResult);

    Task CopyScanEvidencesDeltaScanAsync(Guid sourceScanId, Guid targetScanId);
}
