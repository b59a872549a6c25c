/*
 * Builds resolver options for each go.mod or go.sum path in a scan, keyed by the relative path it
 * came from. For each file, the full path is combined with the base directory and the sibling
 * go.sum is looked up through the file system. A file that is itself an existing go.sum is flagged
 * so the resolver skips it, which leaves go.mod files to drive resolution. A failure on one file
 * is logged and the loop moves on to the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.GoModules
{
    public sealed class GoModulesResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;

        public GoModulesResolveOptionsAnalyzer(IFileSystem fileSystem,
            IExtendedLogger logger)
        {
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public Task<DependencyResolutionConfiguration> GenerateResolveOptions(
            IEnumerable<string> relativeFilePaths, 
            string baseDirectory, 
            IScanArguments scanArguments)
        {
            var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
            
            foreach (var manifestPath in GetManifests(relativeFilePaths))
            {
                try
                {
                    var fullManifestPath = Path.Combine(baseDirectory, manifestPath);
                    var lockFile = GetLockFilePath(fullManifestPath);
                    // Example: with base /repo, an existing svc/go.sum gives lock file
                    // /repo/svc/go.sum, equal to its full path, so the flag is true; svc/go.mod
                    // gives the same lock file but the flag stays false.
                    var fileShouldNotBeResolved = fullManifestPath == lockFile;
                    var configuration = new GoModulesResolveOptions(fullManifestPath, lockFile, fileShouldNotBeResolved);

                    dependencyResolutionConfiguration.FileResolveConfigurations.Add(manifestPath, configuration);
                }
                catch (Exception exception)
                {
                    _logger.Error($"Fail to add {manifestPath} to resolution", exception);
                }
            }

            return dependencyResolutionConfiguration.ToTask();
        }

        /// <summary>
        /// File names are matched case-insensitively, so GO.MOD is included too.
        /// </summary>
        private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
            => relativeFilePaths.Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase("go.mod") || 
                                                   Path.GetFileName(filePath).EqualsIgnoreCase("go.sum"));
        
        private string GetLockFilePath(string manifestFilePath)
        {
            var lockFileDirectory = Path.GetDirectoryName(manifestFilePath);
            // GetDirectoryName returns null for a root path; the options then carry no lock file.
            if (lockFileDirectory is null)
            {
                return null;
            }

            var lockFilePath = Path.Combine(lockFileDirectory, "go.sum");
            if (!_fileSystem.FileExists(lockFilePath))
            {
                return null;
            }
            return lockFilePath;
        }
    }
}
