/*
 * Builds Poetry resolve options for each pyproject.toml or poetry.lock among the scanned paths,
 * matching file names with EqualsIgnoreCase. A pyproject.toml is kept only if one of its lines
 * starts with [tool.poetry], while a poetry.lock is kept regardless of content. Each kept entry
 * records the sibling lock file, and the lock file's own entry is flagged as not to be resolved,
 * so a folder with both files yields one resolved entry and one skipped entry.
 */
using System.Threading.Tasks;
using CleanArchitecture.Attributes;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Poetry;

[UseCase]
public sealed class PoetryResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public PoetryResolveOptionsAnalyzer(IFileSystem fileSystem, IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
        IEnumerable<string> relativeFilePaths, string baseDirectory, IScanArguments scanArguments)
    {
        var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();

        var manifests = GetManifests(relativeFilePaths);

        foreach (var manifestFile in manifests)
        {
            try
            {
                var manifestFilePath = Path.Combine(baseDirectory, manifestFile);
                // The file is read before the lock-file test is applied, so lock entries are read
                // too, and a read failure drops the entry through the catch.
                if (await IsNotPoetry(manifestFilePath) && !manifestFilePath.EndsWith(Constants.LockFileName))
                {
                    continue;
                }

                var lockFilePath = GetLockFilePath(manifestFilePath);
                // True only for the poetry.lock entry itself: for /repo/app/poetry.lock the
                // computed sibling path is the same string, while /repo/app/pyproject.toml gets
                // false.
                var fileShouldNotBeResolved = manifestFilePath == lockFilePath;
                var poetryResolveOptions = new PoetryResolveOptions(manifestFilePath, lockFilePath, fileShouldNotBeResolved);
                dependencyResolutionConfiguration.FileResolveConfigurations.Add(manifestFile,
                    poetryResolveOptions);
            }
            catch (Exception ex)
            {
                // A failure on one file is logged and that file is left out; the remaining files
                // are still processed.
                _logger.Error($"Fail to add {manifestFile} to resolution", ex);
            }
        }

        return dependencyResolutionConfiguration;
    }

    private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths) => 
        relativeFilePaths.Where(filePath => 
            Path.GetFileName(filePath).EqualsIgnoreCase(Constants.ManifestFileName) 
            || Path.GetFileName(filePath).EqualsIgnoreCase(Constants.LockFileName));

    private string? GetLockFilePath(string manifestFilePath)
    {
        var lockFilePath = Path.Combine(Path.GetDirectoryName(manifestFilePath) ?? string.Empty, Constants.LockFileName);
        if (!_fileSystem.FileExists(lockFilePath))
        {
            return null;
        }
        
        return lockFilePath;
    }

    private async Task<bool> IsNotPoetry(string manifestFilePath)
    {
        var manifestFileContent = await _fileSystem.ReadFileAsync(manifestFilePath);
        
        // A line counts only when its trimmed text starts with [tool.poetry], closing bracket
        // included; with no such line FirstOrDefault gives null and the file is treated as not
        // Poetry.
        return string.IsNullOrEmpty(manifestFileContent
            .Split(new[]{"\r\n", "\n", Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries)
            .ToList()
            .FirstOrDefault(s => s.Trim().StartsWith("[tool.poetry]")));
    }
}
