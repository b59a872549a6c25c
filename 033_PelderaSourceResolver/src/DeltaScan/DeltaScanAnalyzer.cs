/*
 * Decides, before dependencies are resolved, whether an earlier scan's results can be reused for
 * the whole scan or for each package manager. Manifest files are grouped by package manager and
 * hashed, and each group hash becomes a distributed-cache key that may point to a reference scan.
 * The sorted group hashes plus the project settings are hashed again into one scan-level key. A
 * scan-level hit becomes a real delta scan only when the feature flag is on. On a CxOne deployment
 * the reference scan's stored results must also still exist; if they are gone, every cache key
 * found here is deleted and all reuse flags are cleared.
 */
using Peldera.SourceResolver.Infrastructure.DeltaScan;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.ResultsManagement;
using Peldera.Distributed.Cache;
using Peldera.FileHashing.Extensions;
using Peldera.Logging.Abstractions.Interfaces;
using System.Text;

namespace Peldera.SourceResolver.DeltaScan;

public sealed class DeltaScanAnalyzer : IDeltaScanAnalyzer
{
    private readonly IExtendedLogger _logger;
    private readonly IPackageManagerFileGroupManager _packageManagerFileGroupManager;
    private readonly IFileGroupHashCalculator _fileGroupHashCalculator;
    private readonly IDistributedCacheProvider _cacheProvider;
    private readonly ISourceResolverConfiguration _sourceResolverConfiguration;
    private readonly IResultsManager _resultsManager;
    /// <summary>
    /// Read once in the constructor, so flag values stay fixed for the life of this instance; the
    /// TTL and the final enable check both use this snapshot.
    /// </summary>
    private readonly IFeatureFlags _featureFlags;

    public DeltaScanAnalyzer(IExtendedLogger logger,
        IFeatureFlagsProvider featureFlagsProvider,
        IPackageManagerFileGroupManager packageManagerFileGroupManager,
        IFileGroupHashCalculator fileGroupHashCalculator,
        IDistributedCacheProvider cacheProvider,
        ISourceResolverConfiguration sourceResolverConfiguration,
        IResultsManager resultsManager)
    {
        _logger = logger;
        _packageManagerFileGroupManager = packageManagerFileGroupManager;
        _fileGroupHashCalculator = fileGroupHashCalculator;
        _cacheProvider = cacheProvider;
        _sourceResolverConfiguration = sourceResolverConfiguration;
        _resultsManager = resultsManager;
        _featureFlags = featureFlagsProvider.GetFeatureFlags();
    }

    /// <summary>
    /// Returns details for each package manager, keyed by package manager, plus one scan-level
    /// entry. Per-package-manager entries only ever report a potential delta scan because their
    /// DeltaScan is set false; only the scan-level entry can set DeltaScan true.
    /// </summary>
    public async Task<DeltaScanInfo> GetDeltaScanInfo(IScanArguments scanArguments, IReadOnlyCollection<FileMetadata> filesMetadata, IReadOnlyCollection<ManifestResolvingConfiguration> manifestsConfiguration)
    {
        var deltaScanTtlInDays = GetDeltaScanTtl();
        var deltaScanEnabled = _featureFlags.DeltaScanEnabled;
        // Stays true only while every group reports fixed package versions. One group without them
        // turns the scan-level flag false, and with no groups at all it stays true.
        var scanFixedPackagesVersions = true;
        var packageManagerFileGroups = _packageManagerFileGroupManager.GenerateFileGroups(filesMetadata, manifestsConfiguration);
        var packageManagerFileGroupsResult = _fileGroupHashCalculator.CalculatePackageManagerFileGroupHash(packageManagerFileGroups, deltaScanEnabled, deltaScanTtlInDays);
        var sbHashesValues = new StringBuilder();
        // Sorting by package manager makes the concatenated hash string, and so the scan-level
        // key, independent of the order in which the groups came back.
        var sortedResults = packageManagerFileGroupsResult.OrderBy(result => result.PackageManager);

        var deltaScanInfo = new DeltaScanInfo
        {
            TenantId = scanArguments.TenantId,
            ProjectId = scanArguments.ProjectId.ToString(),
            ScanId = scanArguments.ScanId.ToString(),
            DeltaScanEnable = deltaScanEnabled,
            DeltaScanTtl = deltaScanTtlInDays
        };
        foreach (var packageManagerFileGroupResult in sortedResults)
        {
            if (!packageManagerFileGroupResult.FixedPackagesVersions)
            {
                scanFixedPackagesVersions = false;
            }

            sbHashesValues = sbHashesValues.Append(packageManagerFileGroupResult.Hash);

            // The key combines tenant, project and group hash, so the same manifests in another
            // project never share a reference.
            var scanPackageManagerCacheKey = $"DeltaScanByPackageManager:{scanArguments.TenantId}_{scanArguments.ProjectId}_{packageManagerFileGroupResult.Hash}";

            var referenceScan = await _cacheProvider.GetValue<ReferenceScan>(scanPackageManagerCacheKey);

            var potentialDeltaScan = false;
            var referenceScanId = Guid.Empty;
            var referenceScanElapsedTime = 0D;

            // A hit only marks the group as a candidate. The elapsed time is the milliseconds
            // between the reference's CreationDateTime and the local clock now.
            if (referenceScan != null)
            {
                potentialDeltaScan = true;
                referenceScanId = referenceScan.ScanId;
                referenceScanElapsedTime = (DateTime.Now - referenceScan.CreationDateTime).TotalMilliseconds;
            }
            else
            {
                _logger.Debug($"Unable to find a {packageManagerFileGroupResult.PackageManager} delta scan reference in cache");
            }

            var deltaScanInfoDetails = new DeltaScanInfoDetails
            {
                CacheKey = scanPackageManagerCacheKey,
                PotentialDeltaScan = potentialDeltaScan,
                DeltaScan = false,
                ReferenceScanId = referenceScanId,
                FixedPackagesVersions = packageManagerFileGroupResult.FixedPackagesVersions,
                ReferenceScanElapsedTime = referenceScanElapsedTime
            };

            deltaScanInfo.PackageManagersDeltaScanInfoDetails.Add(packageManagerFileGroupResult.PackageManager, deltaScanInfoDetails);
        }

        // Append ProjectSettings to calculate a scan level Hash
        sbHashesValues.Append(scanArguments.ProjectSettings);

        // Example: groups hashed "aa" and "bb", after sorting, give "aabb" followed by the project
        // settings text, and the ASCII bytes of that string are SHA-256 hashed into the key below.
        // Changing any group hash or the settings gives a different key and so a cache miss.
        var sha256Hash = Encoding.ASCII.GetBytes(sbHashesValues.ToString()).CalculateSha(HashType.Sha256);
        var scanCacheKey = $"DeltaScan:{scanArguments.TenantId}_{scanArguments.ProjectId}_{sha256Hash}";

        var referenceScanDetails = await _cacheProvider.GetValue<ReferenceScan>(scanCacheKey);
        var potentialDeltaScanForScanId = false;
        var deltaScanForScanId = false;
        var referenceScanIdForScanId = Guid.Empty;
        var elapsedTime = 0D;

        if (referenceScanDetails != null)
        {
            potentialDeltaScanForScanId = true;
            referenceScanIdForScanId = referenceScanDetails.ScanId;
            elapsedTime = (DateTime.Now - referenceScanDetails.CreationDateTime).TotalMilliseconds;

            // A reference found while the flag is off still reports a potential delta scan, so the
            // match is recorded without being acted on.
            if (_featureFlags.DeltaScanEnabled)
            {
                deltaScanForScanId = true;
            }
        }
        else
        {
            _logger.Debug("Unable to find a delta scan reference in cache");
        }

        deltaScanInfo.DeltaScanInfoDetails = new DeltaScanInfoDetails
        {
            CacheKey = scanCacheKey,
            PotentialDeltaScan = potentialDeltaScanForScanId,
            DeltaScan = deltaScanForScanId,
            ReferenceScanId = referenceScanIdForScanId,
            FixedPackagesVersions = scanFixedPackagesVersions,
            ReferenceScanElapsedTime = elapsedTime
        };

        // Only the scan-level decision is checked against stored results, using the reference id
        // read from the scan-level cache entry.
        if (deltaScanForScanId && _sourceResolverConfiguration.IsCxOne)
        {
            var foundReferenceScan = await _resultsManager.CheckDependencyResolutionResults(referenceScanIdForScanId);
            if (!foundReferenceScan)
            {
                _logger.Info($"Unable to find delta scan reference results file in storage");
                // Removing the key stops later scans with the same hash from finding a reference
                // whose results are no longer in storage.
                var removedCachedReference = await _cacheProvider.RemoveKey(deltaScanInfo.DeltaScanInfoDetails.CacheKey);

                _logger.Debug(removedCachedReference
                    ? "Removed package manager delta scan reference from cache"
                    : "Unable to remove package manager delta scan reference from cache");

                deltaScanInfo.DeltaScanInfoDetails.DeltaScan = false;
                deltaScanInfo.DeltaScanInfoDetails.PotentialDeltaScan = false;

                // Package-manager keys are removed and their entries reset too, even if they
                // pointed at other reference scans, so nothing in the returned info claims reuse.
                foreach (var (_, packageManagerDeltaScanInfoDetails) in deltaScanInfo.PackageManagersDeltaScanInfoDetails)
                {
                    var removed = await _cacheProvider.RemoveKey(packageManagerDeltaScanInfoDetails.CacheKey);

                    _logger.Debug(removed
                        ? "Removed delta scan reference from cache"
                        : "Unable to remove delta scan reference from cache");
                    packageManagerDeltaScanInfoDetails.DeltaScan = false;
                    packageManagerDeltaScanInfoDetails.PotentialDeltaScan = false;
                }
            }
        }

        return deltaScanInfo;
    }

    /// <summary>
    /// A flag TTL of 0 counts as unset and falls back to the configured days. Any non-zero flag
    /// value, including a negative one, is used as is.
    /// </summary>
    private int GetDeltaScanTtl()
    {
        var deltaScanTtl = _featureFlags.DeltaScanTtl;
        if (deltaScanTtl == 0)
        {
            deltaScanTtl = _sourceResolverConfiguration.DeltaScanTtlInDays;
        }

        return deltaScanTtl;
    }
}
