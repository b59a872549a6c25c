using Peldera.SourceResolver.PackageManagersDomain.Models.ScanResults;

namespace Peldera.SourceResolver.ScanResults;

/// <summary>
/// The scan-results service: each call stores one kind of a scan's evidences.
/// </summary>
public interface IScanResultsClient
{
    Task PostManifestsAsync(Guid scanId, List<ManifestDto> manifests);

    Task PostFingerprintsAsync(Guid scanId, List<FingerprintDto> fingerprints);

    Task PostWarningsAsync(Guid scanId, List<RiskReportWarningDto> warnings);

    Task PostDependenciesAsync(Guid scanId, List<DependencyDto> dependencies);

    /// <summary>
    /// Copies the evidences of the reference scan to the delta scan.
    /// </summary>
    Task PostCopyScanEvidencesDeltaScanAsync(Guid sourceScanId, Guid targetScanId);
}
