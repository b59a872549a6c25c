/*
 * Packs a scan result into a one-entry zip in a temporary file, uploads it to object storage under
 * "<scanId>/results.zip", and publishes a completed scan status that carries a pre-signed download
 * URL. The read side uses the same key to check whether results exist, or to unzip the results
 * entry and deserialize its dependency resolution results. All three storage calls share one retry
 * pattern, with up to _maximumNumberOfAttempts tries and an exponential delay between them. They
 * differ only in what the final failure does: return false, rethrow, or clean up and rethrow.
 */
using System.IO.Abstractions;
using System.IO.Compression;
using System.Text.Json;
using CxSca.Storage.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Json;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.ResultsManagement.Redis;
using Peldera.SourceResolver.ScaResolverResults;

namespace Peldera.SourceResolver.ResultsManagement;

[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
public sealed class ResultsManager : IResultsManager
{
    private readonly IRedisCachePublisher _redisCachePublisher;
    private readonly IStorageClient _storageClient;
    private readonly IPreSignedUrlGenerator _preSignedUrlGenerator;
    private readonly IStorageConfig _storageConfig;
    private readonly ICustomConverter _customConverter;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    /// <summary>
    /// The try limit shared by all three retry loops. It counts tries, not retries: with the
    /// default of 5, the storage call runs at most five times.
    /// </summary>
    private readonly int _maximumNumberOfAttempts;

    public ResultsManager(
        IRedisCachePublisher redisCachePublisher,
        IStorageClient storageClient,
        IPreSignedUrlGenerator preSignedUrlGenerator,
        IStorageConfig storageConfig,
        ICustomConverter customConverter,
        IFileSystem fileSystem,
        IExtendedLogger logger,
        int maximumNumberOfAttempts = 5)
    {
        _redisCachePublisher = redisCachePublisher;
        _storageClient = storageClient;
        _preSignedUrlGenerator = preSignedUrlGenerator;
        _storageConfig = storageConfig;
        _customConverter = customConverter;
        _fileSystem = fileSystem;
        _logger = logger;
        _maximumNumberOfAttempts = maximumNumberOfAttempts;
    }

    /// <summary>
    /// The steps run in a fixed order: zip, upload, then publish. If StoreResults throws after its
    /// last try, the exception propagates and no completed status is published. When ScanMetadata
    /// is null, both delta-scan values passed to Completed are null.
    /// </summary>
    public async Task SaveResults(SourceResolverResult scanResult, Guid scanId)
    {
        string resultFilePath = await CreateResultsZipFileBytes(scanResult);
        string resultsUrl = await StoreResults(scanId, resultFilePath);
        _logger.Info($"Results uploaded to: {resultsUrl}");
        var completedEvent = SourceResolverCompletedEvent.Completed(scanId, scanResult.ScanMetadata?.DeltaScan, scanResult.ScanMetadata?.DeltaScanReferenceScanId);
        await _redisCachePublisher.UpdateScanStatus(scanId, resultsUrl, completedEvent);
    }

    /// <summary>
    /// The first ExistsAsync call that doesn't throw decides the result, so a plain false is
    /// returned immediately without retrying. Exceptions are retried, and once the limit is reached
    /// the method returns false instead of throwing.
    /// </summary>
    public async Task<bool> CheckDependencyResolutionResults(Guid scanId)
    {
        var directoryPathBucket = _fileSystem.Path.Combine(scanId.ToString(), "results.zip");

        _logger.Info($"Check if exist scan results from: {directoryPathBucket}");

        var attempt = 0;
        do
        {
            try
            {
                return await _storageClient.ExistsAsync(directoryPathBucket);
            }
            catch (Exception exception)
            {
                attempt++;
                if (attempt >= _maximumNumberOfAttempts)
                {
                    _logger.Warning("Failed to find results file", exception);
                    return false;
                }
            }
            // The delay doubles with each failure: 2^attempt seconds. With five tries the waits
            // are 2, 4, 8 and 16 s (30 s in all), and the fifth failure exits before any delay.
            var delayMilliseconds = Math.Pow(2, attempt) * 1000;
            await Task.Delay((int)delayMilliseconds);

        } while (attempt < _maximumNumberOfAttempts);

        _logger.Error($"Could not find results file from: {directoryPathBucket}. If you're seeing this log, we've an issue on our retry logic.");
        return false;
    }

    /// <summary>
    /// Returns null when the stored object is empty or holds no matching entry. Unlike
    /// CheckDependencyResolutionResults, this method rethrows the last exception once the try limit
    /// is reached.
    /// </summary>
    public async Task<IReadOnlyCollection<DependencyResolutionResult>?> GetDependencyResolutionResults(Guid scanId)
    {
        var directoryPathBucket = _fileSystem.Path.Combine(scanId.ToString(), "results.zip");

        _logger.Info($"Getting scan results from: {directoryPathBucket}");

        var attempt = 0;
        do
        {
            try
            {
                var resultFile = await _storageClient.GetObjectAsync(directoryPathBucket);

                if (resultFile.Length > 0)
                {
                    var zipArchive = new ZipArchive(resultFile, ZipArchiveMode.Read);
                    // The name is matched by suffix, ignoring case, so an entry under a folder
                    // inside the zip is also found. The first match wins.
                    var cxScaResultsEntry = zipArchive.Entries.FirstOrDefault(e =>
                        e.FullName.EndsWith(ScaResolverChecker.ResultsFileName, StringComparison.OrdinalIgnoreCase));
                    if (cxScaResultsEntry is null)
                    {
                        return null;
                    }

                    var cxScaResultsStream = cxScaResultsEntry.Open();
                    // Deserializes into the private Results shape, so only the
                    // DependencyResolutionResults property of the stored JSON is read.
                    var results = _customConverter.DeserializeFromStream<Results>(cxScaResultsStream!);

                    return results.DependencyResolutionResults;
                }

                _logger.Debug($"The results file has no value");

                return null;
            }
            catch (Exception exception)
            {
                attempt++;
                if (attempt >= _maximumNumberOfAttempts)
                {
                    _logger.Warning("Failed to get results file", exception);
                    throw;
                }
            }

            var delayMilliseconds = Math.Pow(2, attempt) * 1000;
            await Task.Delay((int)delayMilliseconds);
        } while (attempt < _maximumNumberOfAttempts);

        _logger.Error($"Could not get results file from: {directoryPathBucket}. If you're seeing this log, we've an issue on our retry logic.");

        return null;
    }

    /// <summary>
    /// Returns the path of the finished zip. The using declarations dispose the archive and then
    /// the file stream when the method returns, so the zip is written out before StoreResults reads
    /// it.
    /// </summary>
    private async Task<string> CreateResultsZipFileBytes(SourceResolverResult scanResult)
    {
        var tempPath = _fileSystem.Path.GetTempPath();
        var tempFile = _fileSystem.Path.GetTempFileName();
        // GetTempFileName already returns a full path to a new empty file. Combining it with the
        // temp directory therefore yields that same path.
        string resultZipPath = _fileSystem.Path.Combine(tempPath, tempFile);

        await using var fileStream = _fileSystem.File.OpenWrite(resultZipPath);
        using var archive = new ZipArchive(fileStream, ZipArchiveMode.Create);
        var entry = archive.CreateEntry(ScaResolverChecker.ResultsFileName, CompressionLevel.Optimal);

        var entryStream = entry.Open();
        await _customConverter.SerializeToStream(scanResult, entryStream);

        return resultZipPath;
    }

    private async Task<string> StoreResults(Guid scanId, string resultFilePath)
    {
        var directoryPathBucket = _fileSystem.Path.Combine(scanId.ToString(), "results.zip");

        _logger.Info($"Uploading scan results to: {directoryPathBucket}");
        var attempt = 0;
        do
        {
            try
            {
                // Upload and URL generation sit in one try block, so if URL generation fails, the
                // next try uploads the file again.
                await _storageClient.UploadFileAsync(resultFilePath, directoryPathBucket);

                // The link expires after the configured number of minutes; the returned
                // AbsoluteUri is what SaveResults publishes.
                var url = await _preSignedUrlGenerator.GenerateDownloadUrlAsync(directoryPathBucket, TimeSpan.FromMinutes(_storageConfig.UrlValidityPeriodInMinutes));

                // The temporary file is removed once the URL is generated, so a retry still has it.
                _fileSystem.File.Delete(resultFilePath);

                return url.AbsoluteUri;
            }
            catch (Exception exception)
            {
                attempt++;

                if (attempt >= _maximumNumberOfAttempts)
                {
                    _logger.Error("Could not upload results file.", exception, new { directoryPathBucket, attempt });
                    // Cleanup after the last failure is best effort. A failed delete is only
                    // logged, so the bare throw below rethrows the upload exception, not the
                    // delete exception.
                    try
                    {
                        _fileSystem.File.Delete(resultFilePath);
                    }
                    catch (Exception anotherException)
                    {
                        _logger.Error("Could not delete temporary results file.", anotherException, new { resultFilePath });
                    }

                    throw;
                }

                _logger.Warning("Failed to upload results file. Will retry", exception);
            }

            var delayMilliseconds = Math.Pow(2, attempt) * 1000;
            await Task.Delay((int)delayMilliseconds);
        } while (attempt < _maximumNumberOfAttempts);

        _logger.Error($"Could not upload results file to: {directoryPathBucket}. If you're seeing this log, we've an issue on our retry logic.");

        return string.Empty;
    }

    /// <summary>
    /// Serves only as the deserialization target in GetDependencyResolutionResults.
    /// </summary>
    private readonly record struct Results(IReadOnlyCollection<DependencyResolutionResult> DependencyResolutionResults);
}
