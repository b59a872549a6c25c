/*
 * Builds the per-file resolve options for npm from the list of scanned paths. Only files named
 * package.json count. Each one is skipped when a yarn.lock sits in its folder, and otherwise gets
 * NpmResolveOptions whose install flag is true exactly when no Lerna root is found for its folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Npm.Util;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Npm
{
    /// <summary>
    /// Takes every package.json, except one beside a yarn.lock, which Yarn resolves. A package.json
    /// below a Lerna root (a folder with lerna.json) may not install: the root's bootstrap does.
    /// </summary>
    public sealed class NpmResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;

        public NpmResolveOptionsAnalyzer(IFileSystem fileSystem, IExtendedLogger logger)
        {
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory, IScanArguments scanArguments)
        {
            var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();

            // The name test ignores case and the folder part, so app/Package.JSON matches and
            // package-lock.json entries are dropped.
            foreach (var manifestFile in relativeFilePaths.Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase(NpmFiles.ManifestFileName)))
            {
                var manifestDirectory = Path.GetDirectoryName(Path.Combine(baseDirectory, manifestFile));
                // Only the manifest's own folder is checked for yarn.lock; one higher up does not
                // cause a skip.
                if (_fileSystem.FileExists(Path.Combine(manifestDirectory, NpmFiles.YarnLockFileName)))
                {
                    continue;
                }

                var lernaRoot = NpmFiles.FindLernaRoot(_fileSystem, manifestDirectory, baseDirectory);
                _logger.Debug($"Found npm manifest: {manifestFile}{(lernaRoot == null ? string.Empty : $" in the Lerna project {lernaRoot}")}");
                // With no Lerna root, lernaRoot == null gives true and the resolver may install;
                // any root found gives false.
                dependencyResolutionConfiguration.FileResolveConfigurations.Add(manifestFile, new NpmResolveOptions(lernaRoot == null));
            }

            // Nothing here is awaited, so the finished configuration is wrapped in a completed
            // task.
            return dependencyResolutionConfiguration.ToTask();
        }
    }
}
