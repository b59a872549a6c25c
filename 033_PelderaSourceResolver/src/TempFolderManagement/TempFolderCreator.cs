/*
 * Creates a per-scan folder for temporary files, trying up to three base locations in turn: the
 * system temp path, the user profile, then the project path. Each candidate becomes the base
 * joined with ".sca-resolver" and the scan id. The first candidate that can be created is wrapped
 * in a DisposableFolder. If all fail, a TempFolderCreationException lists the paths that were
 * tried.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.TempFolderManagement;

public sealed class TempFolderCreator : ITempFolderCreator
{
    private const string DirectoryName = ".sca-resolver";
    private const int MaximumNumberOfAttempts = 3;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public TempFolderCreator(IOperatingSystemProvider operatingSystemProvider,
        IFileSystem fileSystem,
        IExtendedLogger logger)
    {
        _operatingSystemProvider = operatingSystemProvider;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public DisposableFolder CreateFolderForTemporaryFiles(IScanArguments scanArguments, string projectPath)
    {
        var scanId = scanArguments.ScanId.ToString();
        // Indexed by attempt; a slot stays null when its base directory was empty and no path was
        // built.
        var triedDirectories = new string[MaximumNumberOfAttempts];

        for (var attempt = 0; attempt < MaximumNumberOfAttempts; attempt++)
        {
            if (GetTempFolder(triedDirectories, scanId, projectPath, attempt))
            {
                // Example: with temp path /tmp and scan id 42, the first attempt creates and
                // returns /tmp/.sca-resolver/42.
                return CreateDisposableFolder(triedDirectories[attempt]);
            }
        }

        throw new TempFolderCreationException(triedDirectories);
    }

    private DisposableFolder CreateDisposableFolder(string temporaryFilesPath)
    {
        return new DisposableFolder(temporaryFilesPath, _logger, _operatingSystemProvider, _fileSystem);
    }

    private bool GetTempFolder(IList<string> triedDirectories, string scanId, string projectPath, int attempt)
    {
        var directory = attempt switch
        {
            0 => _fileSystem.Path.GetTempPath(),
            1 => GetUserDirectory(),
            _ => projectPath
        };

        // A null or empty base, such as a missing user profile, fails this attempt without
        // touching the file system.
        if (string.IsNullOrEmpty(directory))
        {
            return false;
        }

        var temporaryDirectory = _fileSystem.Path.Combine(directory, DirectoryName);
        var scanTemporaryDirectory = _fileSystem.Path.Combine(temporaryDirectory, scanId);

        triedDirectories[attempt] = scanTemporaryDirectory;

        return TryToCreateScanTemporaryDirectory(scanTemporaryDirectory);
    }

    private string GetUserDirectory()
    {
        try
        {
            // On some cases the user profile is null and Environment.GetFolderPath throws an exception
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        catch (Exception e)
        {
            _logger.Info("User directory not found.", e);
            // Returning null here makes GetTempFolder skip to the next attempt.
            return null;
        }
    }

    private bool TryToCreateScanTemporaryDirectory(string path)
    {
        try
        {
            // Any exception, for example a file already standing at the path, counts as a failure,
            // so the caller moves on to the next base.
            _fileSystem.Directory.CreateDirectory(path);
        }
        catch (Exception)
        {
            return false;
        }

        return true;
    }
}
