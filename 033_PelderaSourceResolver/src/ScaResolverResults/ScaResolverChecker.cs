/*
 * Finds the results file among the top-level files of the project folder by a case-insensitive
 * name match and deserializes it as the scan's SourceResolverResult. If the folder is missing or
 * has no such file, the method returns null. Everything runs synchronously inside completed tasks.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Json;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.ScaResolverResults;

/// <summary>
/// A folder whose top level holds the results file (the entry that ResultsManager writes,
/// ".cxsca-results.json") comes from ScaResolver: that file is the scan's result.
/// </summary>
public sealed class ScaResolverChecker : IScaResolverChecker
{
    /// <summary>
    /// The name is public so that other code can refer to the same file name.
    /// </summary>
    public const string ResultsFileName = ".cxsca-results.json";

    private readonly ICustomConverter _customConverter;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public ScaResolverChecker(ICustomConverter customConverter, IFileSystem fileSystem, IExtendedLogger logger)
    {
        _customConverter = customConverter;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public Task<SourceResolverResult> CheckIfItComesFromScaResolver(string projectPath)
    {
        // Only the folder's top level is searched, not its subfolders, and a missing folder yields
        // null instead of an exception.
        var resultsFile = _fileSystem.Directory.Exists(projectPath)
            ? _fileSystem.Directory.EnumerateFiles(projectPath).FirstOrDefault(file =>
                _fileSystem.Path.GetFileName(file).Equals(ResultsFileName, StringComparison.OrdinalIgnoreCase))
            : null;

        if (resultsFile is null)
        {
            return Task.FromResult<SourceResolverResult>(null);
        }

        _logger.Info($"The project holds the ScaResolver results file {resultsFile}");
        // Deserialization finishes before Task.FromResult returns, so disposing the stream at the
        // end of the method is safe for the result.
        using var stream = _fileSystem.File.OpenRead(resultsFile);
        return Task.FromResult(_customConverter.DeserializeFromStream<SourceResolverResult>(stream));
    }
}
