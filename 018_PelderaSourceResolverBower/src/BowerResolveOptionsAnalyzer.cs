/*
 * Builds resolve options for each bower.json among the scanned files and pairs each one with the
 * .bowerrc that applies to it. GenerateResolveOptions filters the relative paths through
 * GetManifestFiles. GetConfigFile then looks for .bowerrc next to the manifest and, failing that,
 * in each parent folder up to baseDirectory. The path it finds, or an empty string, becomes the
 * ConfigFilePath of a BowerResolveOptions keyed by the manifest's relative path. All of this work
 * is synchronous, and the finished configuration is wrapped with ToTask.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.Infra;

namespace Peldera.SourceResolver.Bower
{
    public sealed class BowerResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;

        public BowerResolveOptionsAnalyzer(IFileSystem fileSystem, IExtendedLogger logger)
        {
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory, IScanArguments scanArguments)
        {
            var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();

            // The try is per manifest, so an error for one manifest is logged and that manifest is
            // left out while the rest are still added.
            foreach (var manifestFile in GetManifestFiles(relativeFilePaths))
            {
                try
                {
                    var manifestFileAbsPath = Path.Combine(baseDirectory, manifestFile);
                    var manifestFileDir = Path.GetDirectoryName(manifestFileAbsPath);
                    _logger.Debug($"Found bower manifest: {manifestFile}");

                    dependencyResolutionConfiguration.FileResolveConfigurations.Add(manifestFile, new BowerResolveOptions(GetConfigFile(manifestFileDir, baseDirectory)));
                }
                catch (System.Exception ex)
                {
                    _logger.Error($"Fail to add {manifestFile} to resolution", ex);
                }
            }

            return dependencyResolutionConfiguration.ToTask();
        }

        private static IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
        {
            // Only the file name is compared, using EqualsIgnoreCase, so a bower.json in any
            // subfolder is selected.
            return relativeFilePaths.Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase("bower.json"));
        }

        private string GetConfigFile(string manifestFileDir, string baseDirectory)
        {
            var configFile = GetConfigFileFromSameDirectory(manifestFileDir);
            // An empty result from the same-folder check triggers the upward search. The upward
            // search then checks the manifest folder once more before climbing.
            if (string.IsNullOrEmpty(configFile))
            {
                configFile = GetConfigFileUpwardsDirectoryTree(manifestFileDir, baseDirectory);
            }

            return configFile;
        }

        private string GetConfigFileFromSameDirectory(string manifestFileDir)
        {
            var potencialConfigurationFile = Path.Combine(manifestFileDir, ".bowerrc");
            if (!_fileSystem.FileExists(potencialConfigurationFile))
            {
                return string.Empty;
            }

            _logger.Debug($"Found bower config: {potencialConfigurationFile}");
            return potencialConfigurationFile;
        }

        /// <summary>
        /// Climbs one folder per pass. For example, with base /repo and manifest folder
        /// /repo/web/app, it tries /repo/web/app/.bowerrc, then /repo/web/.bowerrc, then
        /// /repo/.bowerrc, and stops. The stop at baseDirectory uses an exact string comparison, so
        /// it happens only when both paths are spelled the same. Otherwise the walk ends once no
        /// parent folder remains.
        /// </summary>
        private string GetConfigFileUpwardsDirectoryTree(string manifestFileDir, string baseDirectory)
        {
            Ensure.NotNullOrEmpty(nameof(baseDirectory), baseDirectory);
            while (true)
            {
                if (string.IsNullOrEmpty(manifestFileDir))
                {
                    return string.Empty;
                }

                var potencialConfigurationFile = Path.Combine(manifestFileDir, ".bowerrc");
                if (_fileSystem.FileExists(potencialConfigurationFile))
                {
                    _logger.Debug($"Found bower config: {potencialConfigurationFile}");
                    return potencialConfigurationFile;
                }

                if (baseDirectory.Equals(manifestFileDir))
                {
                    return string.Empty;
                }

                // Trimming a trailing separator first keeps GetDirectoryName from returning the
                // same folder. For example, /repo/web/ would otherwise yield /repo/web rather than
                // /repo.
                manifestFileDir = Path.GetDirectoryName(manifestFileDir.TrimEnd(Path.DirectorySeparatorChar));
            }
        }
    }
}
