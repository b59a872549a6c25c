/*
 * Picks the package.json files that Yarn resolves. Each path whose file name matches the manifest
 * name, compared without case, is kept only when a lock file sits in the same folder. Each kept
 * path is mapped to the Yarn resolver by the name "YarnDependencyResolver".
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Yarn
{
    /// <summary>
    /// Takes each package.json beside a yarn.lock; the npm analyzer leaves those to Yarn.
    /// </summary>
    public sealed class YarnResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IFileSystem _fileSystem;

        public YarnResolveOptionsAnalyzer(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory, IScanArguments scanArguments)
        {
            var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();

            // The paths are relative to baseDirectory; the key stored below is the relative path
            // as it was given.
            foreach (var manifestFile in relativeFilePaths.Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase(Constants.ManifestFileName)))
            {
                var manifestDirectory = Path.GetDirectoryName(Path.Combine(baseDirectory, manifestFile));
                // The lock file is looked up beside the manifest, not in baseDirectory:
                // web/package.json is taken only when web/yarn.lock exists under baseDirectory.
                if (_fileSystem.FileExists(Path.Combine(manifestDirectory, Constants.LockFileName)))
                {
                    dependencyResolutionConfiguration.FileResolveConfigurations.Add(manifestFile,
                        new ResolveOptions(DependencyType.Yarn, "YarnDependencyResolver"));
                }
            }

            // Nothing here awaits, so the configuration is returned as a completed task; with no
            // matching manifest it is empty.
            return dependencyResolutionConfiguration.ToTask();
        }
    }
}
