/*
 * Turns the list of scanned files into per-file Carthage resolve options. Only paths whose file
 * name equals Constants.ManifestFileName, ignoring case, are kept. For each one, the full path is
 * formed under the base directory, and that directory is probed through the injected file system
 * for the private and resolved manifests. A missing companion is recorded as an empty string,
 * which the resolver later treats as absent. The work is synchronous, and the finished
 * configuration is returned as a task.
 */
using Peldera.Infra;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Carthage
{
    public sealed class CarthageResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private static readonly IExtendedLogger Logger = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used only for the companion-file existence checks; the manifest itself is not opened
        /// here.
        /// </summary>
        private readonly IFileSystem _fileSystem;

        public CarthageResolveOptionsAnalyzer(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Each kept manifest adds one entry, keyed by its relative path as given, whose options
        /// carry absolute paths. Input with no matching file names yields an empty configuration.
        /// </summary>
        public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
    string baseDirectory,
    IScanArguments scanArguments)
        {
            var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
            var manifestFiles = GetManifestFiles(relativeFilePaths);
            foreach (var manifestFile in manifestFiles)
            {
                var manifestFileFullPath = Path.Combine(baseDirectory, manifestFile);
                Logger.Debug($"Found Cartfile: {manifestFile}");
                dependencyResolutionConfiguration.FileResolveConfigurations.Add(manifestFile,
                    new CarthageResolveOptions(manifestFileFullPath,
                        GetPrivateManifestFile(manifestFileFullPath),
                        GetResolvedManifestFile(manifestFileFullPath)
                    ));
            }

            return dependencyResolutionConfiguration.ToTask();
        }

        /// <summary>
        /// Only the file-name part is compared, so a manifest at any depth is kept.
        /// </summary>
        private static IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
        {
            return relativeFilePaths.Where(filePath =>
                Path.GetFileName(filePath).EqualsIgnoreCase(Constants.ManifestFileName));
        }

        /// <summary>
        /// Example: "/repo/app/Cartfile" gives the directory "/repo/app", and the probe looks for
        /// Constants.PrivateManifestFileName there. The empty branch is reached only when the full
        /// path has no directory part.
        /// </summary>
        private string GetPrivateManifestFile(string manifestFileFullPath)
        {
            // Construct the path to the potential private manifest file
            var manifestDirectory = Path.GetDirectoryName(manifestFileFullPath);
            if (string.IsNullOrEmpty(manifestDirectory))
            {
                // If the directory path is null or empty, return an empty string
                return string.Empty;
            }

            var privateManifestFilePath = Path.Combine(manifestDirectory, Constants.PrivateManifestFileName);

            // Check if the file exists
            return !_fileSystem.FileExists(privateManifestFilePath)
                ? string.Empty
                : // Return empty if file doesn't exist
                LogAndReturnFilePath(Constants.PrivateManifestFileName, privateManifestFilePath);
            // Return file path if it exists
        }

        /// <summary>
        /// Same probe as GetPrivateManifestFile, for Constants.ResolvedManifestFileName; an empty
        /// string, not null, signals absence.
        /// </summary>
        private string GetResolvedManifestFile(string manifestFileFullPath)
        {
            // Construct the path to the potential resolved manifest file
            var manifestDirectory = Path.GetDirectoryName(manifestFileFullPath);
            if (string.IsNullOrEmpty(manifestDirectory))
            {
                // If the directory path is null or empty, return an empty string
                return string.Empty;
            }

            var resolvedManifestFilePath = Path.Combine(manifestDirectory, Constants.ResolvedManifestFileName);

            // Check if the file exists
            return !_fileSystem.FileExists(resolvedManifestFilePath)
                ? string.Empty
                : // Return empty if file doesn't exist
                LogAndReturnFilePath(Constants.ResolvedManifestFileName, resolvedManifestFilePath);
            // Return file path if it exists
        }


        /// <summary>
        /// Logs the hit at debug level and passes the path through unchanged, so both probes finish
        /// in one expression.
        /// </summary>
        private static string LogAndReturnFilePath(string fileName, string manifestFileFullPath)
        {
            Logger.Debug($"Found {fileName}: {manifestFileFullPath}");
            return manifestFileFullPath;
        }
    }
}
