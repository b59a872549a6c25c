/*
 * Turns the scanned file paths into container resolve options, but only when the scan arguments
 * enable container scanning. All paths that match the container file pattern go into a single
 * DockerResolveOptions, keyed in the configuration by the first matching path. Any exception is
 * logged and the configuration built so far is returned, so this analyzer never fails the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Docker
{
    public sealed class DockerResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IExtendedLogger _logger;

        public DockerResolveOptionsAnalyzer(IExtendedLogger logger)
        {
            _logger = logger;
        }

        public Task<DependencyResolutionConfiguration> GenerateResolveOptions(
            IEnumerable<string> relativeFilePaths,
            string baseDirectory,
            IScanArguments scanArguments)
        {
            var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
            // With container scanning disabled, an empty configuration is returned and no file is
            // examined.
            if (!scanArguments.EnableContainerScan)
            {
                return dependencyResolutionConfiguration.ToTask();
            }

            try
            {
                // GetManifests returns a lazy filter. Any, the options constructor and First each
                // enumerate it again, and the options keep the lazy sequence, so ContainerFiles
                // re-filters relativeFilePaths every time it is read.
                var manifestFilePaths = GetManifests(relativeFilePaths);
                if (manifestFilePaths.Any())
                {
                    var resolveOptions = new DockerResolveOptions(manifestFilePaths);
                    dependencyResolutionConfiguration.FileResolveConfigurations
                        .Add(manifestFilePaths.First(), resolveOptions);
                }
            }
            catch (Exception exception)
            {
                _logger.Error("Fail to generate resolve options for container scan.", exception);
            }
            
            return dependencyResolutionConfiguration.ToTask();
        }

        private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
        {
            return relativeFilePaths.Where(filePath => Constants.ContainerScanFilePattern.IsMatchingAnyPattern(filePath));
        }
    }
}
