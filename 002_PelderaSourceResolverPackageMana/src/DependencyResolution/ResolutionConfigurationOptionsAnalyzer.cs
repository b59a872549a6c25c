using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution
{
    /// <summary>
    /// For a package manager whose resolver takes no options of its own: hands each of its manifests
    /// to the resolver that its resolution configuration names, with the plain options naming the
    /// package manager and the resolver. A manifest is a file the configuration's patterns match,
    /// unless the analyzer says otherwise.
    /// </summary>
    public abstract class ResolutionConfigurationOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IResolutionConfiguration _resolutionConfiguration;

        protected ResolutionConfigurationOptionsAnalyzer(IResolutionConfiguration resolutionConfiguration)
        {
            _resolutionConfiguration = resolutionConfiguration;
        }

        public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
            string baseDirectory, IScanArguments scanArguments)
        {
            var configuration = new DependencyResolutionConfiguration();
            foreach (var filePath in relativeFilePaths.Where(IsManifest).Distinct())
            {
                configuration.FileResolveConfigurations.Add(filePath,
                    new ResolveOptions(_resolutionConfiguration.DependencyType, _resolutionConfiguration.DependencyResolver));
            }

            return configuration.ToTask();
        }

        protected virtual bool IsManifest(string relativeFilePath) =>
            _resolutionConfiguration.SupportedFilePatterns.IsMatchingAnyPattern(relativeFilePath);
    }
}
