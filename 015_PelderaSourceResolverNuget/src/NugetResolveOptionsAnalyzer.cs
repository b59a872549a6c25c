/*
 * Chooses the NuGet configuration file that each manifest in a scan should be resolved with. A
 * configuration file found among the scanned paths applies to manifests in its own directory and
 * below, and the nearest one wins. Manifests still without one fall back to the path from the
 * configuration file provider, when it returns one. Manifests with neither get no entry.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Nuget
{
    public sealed class NugetResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IConfigurationFileProvider _configurationFileProvider;

        public NugetResolveOptionsAnalyzer(IConfigurationFileProvider configurationFileProvider)
        {
            _configurationFileProvider = configurationFileProvider;
        }

        public Task<DependencyResolutionConfiguration> GenerateResolveOptions(
            IEnumerable<string> relativeFilePaths, 
            string baseDirectory,
            IScanArguments scanArguments)
        {
            var config = new DependencyResolutionConfiguration();
            var nugetConfigPath = _configurationFileProvider.GetConfigurationFilePath(baseDirectory, Constants.ConfigurationFileName);

            // Sorting by descending length puts deeper configs first. Since TryAdd keeps the first
            // entry, a manifest gets its closest config: one in src/app is used before one in src.
            var nugetFilesInScan = relativeFilePaths
                .Where(s => Path.GetFileName(s).Equals(Constants.ConfigurationFileName, global::System.StringComparison.InvariantCultureIgnoreCase))
                .OrderByDescending(s => s.Length);

            foreach (var nugetFilePath in nugetFilesInScan)
            {
                var nugetFileDirectory = Path.GetDirectoryName(nugetFilePath) ?? "";
                // A config in the scan root has an empty directory and applies to every manifest.
                var applicableManifests = GetManifests(relativeFilePaths)
                    .Where(s => s.StartsWith(nugetFileDirectory) && IsDirectoryBoundary(s, nugetFileDirectory.Length));
                var fullNugetFilePath = Path.Combine(baseDirectory, nugetFilePath);

                foreach (var manifest in applicableManifests)
                {
                    config.FileResolveConfigurations.TryAdd(manifest, new NugetResolveOptions(Maybe<string>.Set(fullNugetFilePath)));
                }
            }

            // Fallback only: manifests that already have an in-scan config are skipped.
            if (nugetConfigPath != null)
            {
                foreach (var manifest in GetManifests(relativeFilePaths))
                {
                    if (!config.FileResolveConfigurations.TryGetValue(manifest, out _))
                    {
                        config.FileResolveConfigurations.Add(manifest, new NugetResolveOptions(Maybe<string>.Set(nugetConfigPath)));
                    }
                }
            }

            return config.ToTask();
        }

        /// <summary>
        /// True when the prefix ends at a path segment. Example: prefix src accepts src/a.csproj
        /// but rejects src2/a.csproj and src itself.
        /// </summary>
        private static bool IsDirectoryBoundary(string path, int prefixLength)
        {
            return prefixLength == 0
                || (path.Length > prefixLength
                    && (path[prefixLength] == Path.DirectorySeparatorChar || path[prefixLength] == Path.AltDirectorySeparatorChar));
        }

        private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
        {
            return relativeFilePaths.Where(Constants.ManifestFilePattern.IsMatchingAnyPattern);
        }
    }
}
