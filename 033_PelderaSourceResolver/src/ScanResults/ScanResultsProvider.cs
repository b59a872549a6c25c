/*
 * Sends the results of a source-resolution scan to a scan-results service through
 * IScanResultsClient, keyed by scan id. A full store builds manifests, fingerprints, warnings and
 * dependencies from one SourceResolverResult and posts all four concurrently. A delta store posts
 * only fingerprints, and a copy asks the service to duplicate evidences from one scan id to
 * another. Each public method logs a failure and rethrows it wrapped in StoreEvidencesException.
 * The private builders treat a null result or empty collection by logging and skipping the post.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.ScanResults;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.ScanResults.Exceptions;
using Peldera.Infra;

namespace Peldera.SourceResolver.ScanResults;

public sealed class ScanResultsProvider : IScanResultsProvider
{
    private readonly IExtendedLogger _logger;
    private readonly IScanResultsClient _scanResultsClient;

    public ScanResultsProvider(IExtendedLogger logger, IScanResultsClient scanResultsClient)
    {
        _logger = logger;
        _scanResultsClient = scanResultsClient;
    }

    public async Task StoreEvidencesAsync(Guid scanId, SourceResolverResult scanResult)
    {
        try
        {
            // All four tasks are started before any is awaited, so their posts may overlap and
            // none may rely on another having finished; when several fail, awaiting WhenAll
            // surfaces only the first exception to the catch block.
            Task storeManifestTask = StoreManifestToScanResultsAsync(scanId, scanResult);
            Task storefingerprintsTask = StoreFingerprintsToScanResultsAsync(scanId, scanResult);
            Task storeWarningsResultsTask = StoreWarningsResultsAsync(scanId, scanResult);
            Task storeDependenciesTask = StoreDependenciesToScanResultsAsync(scanId, scanResult);
            await Task.WhenAll(storeManifestTask, storefingerprintsTask, storeWarningsResultsTask, storeDependenciesTask);
        }
        catch (Exception exception)
        {
            _logger.Error("Failed to store evidences in scan-results", exception);
            throw new StoreEvidencesException(exception);
        }
    }

    public async Task StoreEvidencesDeltaScanAsync(Guid scanId, SourceResolverResult scanResult)
    {
        try
        {
            // A delta scan stores fingerprints alone; manifests, warnings and dependencies are not
            // built or sent here.
            await StoreFingerprintsToScanResultsAsync(scanId, scanResult);
        }
        catch (Exception exception)
        {
            _logger.Error("Failed to store evidences delta scan in scan-results", exception);
            throw new StoreEvidencesException(exception);
        }
    }

    public async Task CopyScanEvidencesDeltaScanAsync(Guid sourceScanId, Guid targetScanId)
    {
        try
        {
            _logger.Info($"Copy scan evidences for delta scan in scan-results, from {sourceScanId} to {targetScanId}");
            // The copy is done entirely by the service; nothing is read from or built out of a
            // local result.
            await _scanResultsClient.PostCopyScanEvidencesDeltaScanAsync(sourceScanId, targetScanId);
            _logger.Info($"Successfully copy scan evidences for delta scan in scan-results, from {sourceScanId} to {targetScanId}");
        }
        catch (Exception exception)
        {
            _logger.Error("Failed to copy scan evidences delta scan in scan-results", exception);
            throw new StoreEvidencesException(exception);
        }
    }

    private async Task StoreManifestToScanResultsAsync(Guid scanId, SourceResolverResult scanResult)
    {
        // Results whose ResolvingModuleType is None are left out, and the last field is the number
        // of dependencies Map yields for that result; a null result or null
        // DependencyResolutionResults gives an empty list instead of throwing.
        var relevantManifests = scanResult?.DependencyResolutionResults
            ?.Where(r => r.ResolvingModuleType != ResolvingModuleType.None)
            .Select(r => new ManifestDto(r.PackageManagerFile, r.ResolvingModuleType.ToString(), r.DependencyResolverStatus.ToString(), r.Message, r.Map().Count()))
            .ToList() ?? new List<ManifestDto>();

        // DistinctBy keeps the first manifest for each ManifestPath, so when two results name the
        // same file only the earlier one's status and message are sent.
        var relevantManifestsWithoutDup = relevantManifests.DistinctBy(x => x.ManifestPath).ToList();

        if (!relevantManifestsWithoutDup.IsNullOrEmpty())
        {
            _logger.Info($"Sending manifests to store in scan-results");
            await _scanResultsClient.PostManifestsAsync(scanId, relevantManifestsWithoutDup);
            _logger.Info($"Successfully sent manifests to scan-results");
        }
        else
        {
            _logger.Info($"Manifests does not exists. No manifests to store in scan-results");
        }
    }

    private async Task StoreFingerprintsToScanResultsAsync(Guid scanId, SourceResolverResult scanResult)
    {
        List<FingerprintDto> fingerprints = new List<FingerprintDto>();
        if (scanResult?.AnalyzedFiles != null && scanResult.AnalyzedFiles.Any())
        {
            // Within each file, fingerprints are grouped by Type and only the first of each type
            // kept; a second grouping by relative path and type then collapses files that share a
            // path. For example, two files both at "src/a" each holding two fingerprints of one
            // type yield a single DTO with the first file's size and its first value.
            fingerprints.AddRange(scanResult.AnalyzedFiles
                .Select(analyzedFile => (
                    analyzedFile,
                    groupedFingerprintsInFile: analyzedFile.Fingerprints
                        .GroupBy(f => f.Type)
                        .Select(g => g.FirstOrDefault())
                ))
                .SelectMany(t => t.groupedFingerprintsInFile, (t, groupedFingerprint) => (t, groupedFingerprint))
                .Where(t => t.groupedFingerprint != null)
                .GroupBy(i => (i.t.analyzedFile.RelativePath, i.groupedFingerprint.Type))
                .Select(s =>
                {
                    var firstItem = s.First();

                    return new FingerprintDto(
                        firstItem.t.analyzedFile.Size,
                        firstItem.t.analyzedFile.RelativePath,
                        firstItem.groupedFingerprint?.Type.ToString(),
                        firstItem.groupedFingerprint?.Value
                    );
                }));

            // The count is taken after both groupings, so it is the number of distinct path and
            // type pairs, not the raw fingerprint total.
            _logger.Info($"Sending {fingerprints.Count} fingerprints to store in scan-results");
            await _scanResultsClient.PostFingerprintsAsync(scanId, fingerprints);
            _logger.Info($"Successfully sent fingerprints to scan-results");
        }
        else
        {
            _logger.Info($"No fingerprints to store in scan-results");
        }
    }

    /// <summary>
    /// Responsible for storing the security warnings in scan results.
    /// </summary>
    /// <param name="scanId">The scan id to take warnings of.</param>
    /// <param name="scanResult">The final scanResult.</param>
    private async Task StoreWarningsResultsAsync(Guid scanId, SourceResolverResult scanResult)
    {
        // A null return from the warning generator and an empty list both lead to the skip branch
        // below.
        List<RiskReportWarningDto>? warnings = RiskReportWarningProvider.GenerateRiskReportWarnings(scanResult)?.ToList();
        if (warnings is { Count: > 0 })
        {
            _logger.Info($"Sending warnings to store in scan-results");
            await _scanResultsClient.PostWarningsAsync(scanId, warnings);
            _logger.Info($"Successfully sent warnings to scan-results");
        }
        else
        {
            _logger.Info($"Warnings does not exists. No warnings to store in scan-results");
        }
    }

    private async Task StoreDependenciesToScanResultsAsync(Guid scanId, SourceResolverResult scanResult)
    {
        // Unlike the manifest list, this includes dependencies from results whose
        // ResolvingModuleType is None.
        List<DependencyDto> relevantDependencies = scanResult?.DependencyResolutionResults
            ?.SelectMany(r => r.Map())
            .ToList() ?? new List<DependencyDto>();

        // Dependencies are de-duplicated on Name, Version and NodeId together, keeping the first;
        // the same name and version under two NodeIds are both sent.
        List<DependencyDto> relevantDependenciesWithoutDup = relevantDependencies
            .GroupBy(d => new
            {
                d.Name,
                d.Version,
                d.NodeId
            })
            .Select(d => d.First())
            .ToList();

        // The counts differ only when some key repeated, and the grouping is then redone just to
        // pick examples for the log, capped at ten, so twelve duplicated keys log ten entries,
        // each rendered through the DTO's ToString.
        if (relevantDependencies.Count != relevantDependenciesWithoutDup.Count)
        {
            List<DependencyDto> duplicatedDependencies = relevantDependencies
                .GroupBy(d => new
                {
                    d.Name,
                    d.Version,
                    d.NodeId
                })
                .Where(d => d.Count() > 1)
                .Select(x => x.First())
                .Take(10)
                .ToList();

            if (duplicatedDependencies.Count > 0)
            {
                _logger.Warning("Duplications of dependencies exists: " + string.Join(",", duplicatedDependencies), null);
            }
        }

        // Only the de-duplicated list is posted, so logged duplicates are never sent twice.
        if (relevantDependenciesWithoutDup.Count > 0)
        {
            _logger.Info($"Sending dependencies to store in scan-results");
            await _scanResultsClient.PostDependenciesAsync(scanId, relevantDependenciesWithoutDup);
            _logger.Info($"Successfully sent dependencies to scan-results");
        }
        else
        {
            _logger.Info($"No dependencies to store in scan-results");
        }
    }
}
