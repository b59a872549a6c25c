/*
 * Builds SwiftPM options for each scanned file whose name matches the manifest or
 * resolved-manifest name, ignoring case, keyed by its relative path. Each entry gets the absolute
 * manifest path, the resolved file beside it when that file exists, and an ignore flag. The work
 * is synchronous, and the result is wrapped in a completed task.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.SwiftPm
{
    public sealed class SwiftPmResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IFileSystem _fileSystem;

        public SwiftPmResolveOptionsAnalyzer(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public Task<DependencyResolutionConfiguration> GenerateResolveOptions(
            IEnumerable<string> relativeFilePaths,
            string baseDirectory,
            IScanArguments scanArguments)
        {
            var resolveOptions = new DependencyResolutionConfiguration();
            
            var manifestFilePaths = GetManifests(relativeFilePaths);
            
            foreach (var relativeManifestFilePath in manifestFilePaths)
            {
                var manifestFilePath = Path.Combine(baseDirectory, relativeManifestFilePath);
                var lockFilePath = GetLockFilePath(manifestFilePath);
                // Equal paths mean the scanned file is itself the resolved file found beside it,
                // so that entry is skipped, while the manifest in the same folder records the file
                // as its lock file.
                var shouldBeIgnored = manifestFilePath == lockFilePath;

                var swiftPmResolveOptions = new SwiftPmResolveOptions(
                    manifestFilePath, lockFilePath, shouldBeIgnored);

                resolveOptions.FileResolveConfigurations.Add(
                    relativeManifestFilePath, swiftPmResolveOptions);
            }

            return resolveOptions.ToTask();
        }

        private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths) =>
            relativeFilePaths.Where(filePath =>
                Path.GetFileName(filePath).EqualsIgnoreCase(Constants.ManifestFileName) ||
                Path.GetFileName(filePath).EqualsIgnoreCase(Constants.ResolvedManifestFileName));

        private string GetLockFilePath(string manifestFilePath)
        {
            var directoryName = Path.GetDirectoryName(manifestFilePath);

            if (directoryName == null)
            {
                return null;
            }

            var lockFilePath = Path.Combine(directoryName, Constants.ResolvedManifestFileName);
            // This returns null both for a path with no directory part and when no resolved file
            // exists beside the manifest.
            return !_fileSystem.FileExists(lockFilePath) ? null : lockFilePath;
        }
    }
}
