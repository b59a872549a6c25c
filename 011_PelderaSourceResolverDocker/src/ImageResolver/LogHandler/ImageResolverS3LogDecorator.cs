/*
 * Implements the log handler by uploading each top-level *.log file in the CLI's log directory to
 * the configured S3 bucket. The reads of all files start together, and CollectLogFiles blocks in
 * Task.WaitAll until every upload has finished. A missing directory yields no tasks, so the call
 * returns at once. A failed read or upload surfaces from WaitAll as an AggregateException.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.Decorators;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.S3Storage;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Docker.ImageResolver.LogHandler;

/// <summary>
/// S3 Log file writer decorator for image resolver CLI
/// </summary>
public sealed class ImageResolverS3LogDecorator : IImageResolverLogHandler
{
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IScanArguments _scanArguments;
    private readonly IWriteToS3Configuration _writeToS3Configuration;
    private readonly IS3StorageService _s3StorageService;

    /// <summary>
    /// ImageResolverS3LogDecorator constructor
    /// </summary>
    public ImageResolverS3LogDecorator(IExtendedLogger logger, IFileSystem fileSystem,
        IScanArgumentsProvider scanArgumentsProvider, IWriteToS3Configuration writeToS3Configuration,
        IS3StorageService s3StorageService)
    {
        _logger = logger;
        _fileSystem = fileSystem;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _writeToS3Configuration = writeToS3Configuration;
        _s3StorageService = s3StorageService;
    }

    /// <inheritdoc />
    public void CollectLogFiles(string logsDirectory)
    {
        Task.WaitAll(EnumerateLogFiles(logsDirectory).Select(HandleLog).ToArray());
    }

    private Task HandleLog(string log)
    {
        var bucket = _writeToS3Configuration.BucketName;
        // Each object name gets a fresh GUID, e.g. "<scan id>_image_resolver_<guid>.log", so
        // repeated collections do not overwrite earlier uploads; the local file name appears only
        // in the log line.
        var filename = $"{_scanArguments.ScanId}_image_resolver_{Guid.NewGuid()}.log";
        _logger.Info($"Uploading image resolver cli log file {log} as {filename} to {bucket}");
        // The upload starts once the read completes. Unwrap makes the returned task finish when
        // the upload finishes, not when the continuation has only started it.
        return _fileSystem.ReadFileAsync(log).ContinueWith(content =>
            _s3StorageService.UploadObjectAsync(content.Result, filename, bucket)).Unwrap();
    }

    private IEnumerable<string> EnumerateLogFiles(string logsDirectory)
    {
        if (!_fileSystem.DirectoryExists(logsDirectory))
        {
            return Array.Empty<string>();
        }

        return _fileSystem.EnumerateFiles(logsDirectory, "*.log", SearchOption.TopDirectoryOnly);
    }
}
