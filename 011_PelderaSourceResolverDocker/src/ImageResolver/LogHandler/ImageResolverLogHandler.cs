using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Docker.ImageResolver.LogHandler;

/// <summary>
/// Image resolver log handler
/// </summary>
public sealed class ImageResolverLogHandler : IImageResolverLogHandler
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    /// <summary>
    /// ImageResolverLogHandler constructor
    /// </summary>
    public ImageResolverLogHandler(IFileSystem fileSystem, IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
    }

    /// <summary>
    /// Handles the log file by logging its location.
    /// </summary>
    private void HandleLog(string logFile)
    {
        _logger.Info($"Handling image resolver cli log file {logFile}");
    }

    /// <summary>
    /// Collect logs from the image resolver cli
    /// </summary>
    public void CollectLogFiles(string logsDirectory)
    {
        // A missing log directory yields no files, so this call is a no-op when the CLI wrote no
        // logs.
        foreach (var log in EnumerateLogFiles(logsDirectory))
        {
            HandleLog(log);
        }
    }

    /// <summary>
    /// Enumerate log files
    /// </summary>
    private IEnumerable<string> EnumerateLogFiles(string logsDirectory)
    {
        if (!_fileSystem.DirectoryExists(logsDirectory))
        {
            return Array.Empty<string>();
        }

        // Only *.log files directly in the directory are taken; subdirectories are ignored.
        return _fileSystem.EnumerateFiles(logsDirectory, "*.log", SearchOption.TopDirectoryOnly);
    }
}
