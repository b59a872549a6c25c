using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Composer
{
    /// <summary>
    /// Hands each composer.json to ComposerDependencyResolver with the options its resolution
    /// configuration names; the lock file beside it is read by the resolver, not resolved on its own.
    /// </summary>
    public sealed class ComposerResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
            string baseDirectory, IScanArguments scanArguments)
        {
            var configuration = new DependencyResolutionConfiguration();
            var resolutionConfiguration = new ComposerResolutionConfiguration();
            foreach (var filePath in relativeFilePaths.Where(path => Path.GetFileName(path) == Constants.ManifestFileName).Distinct())
            {
                configuration.FileResolveConfigurations.Add(filePath,
                    new ResolveOptions(resolutionConfiguration.DependencyType, resolutionConfiguration.DependencyResolver));
            }

            return configuration.ToTask();
        }
    }
}
