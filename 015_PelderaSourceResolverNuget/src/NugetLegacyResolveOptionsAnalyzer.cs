using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Nuget
{
    /// <summary>
    /// Hands each packages.config to NugetLegacyDependencyResolver, which reads it with no tool and
    /// so needs no nuget.config.
    /// </summary>
    public sealed class NugetLegacyResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
            string baseDirectory, IScanArguments scanArguments)
        {
            var configuration = new DependencyResolutionConfiguration();
            var resolutionConfiguration = new NugetLegacyResolutionConfiguration();
            foreach (var filePath in relativeFilePaths.Where(resolutionConfiguration.SupportedFilePatterns.IsMatchingAnyPattern).Distinct())
            {
                configuration.FileResolveConfigurations.Add(filePath,
                    new ResolveOptions(resolutionConfiguration.DependencyType, resolutionConfiguration.DependencyResolver));
            }

            return configuration.ToTask();
        }
    }
}
