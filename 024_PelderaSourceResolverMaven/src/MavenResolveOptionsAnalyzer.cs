/*
 * Builds Maven resolve options for a scan. It keeps only the paths whose file name matches the
 * Maven manifest name, ignoring case, and maps each one to MavenResolveOptions keyed by its
 * relative path. The configuration file path is looked up once per call and shared by every
 * manifest's options. The work is synchronous, and the result is only wrapped in a completed task.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure;
using ScanArgumentsConfiguration = Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Maven;

public sealed class MavenResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IConfigurationFileProvider _configurationFileProvider;

    public MavenResolveOptionsAnalyzer(IConfigurationFileProvider configurationFileProvider)
    {
        _configurationFileProvider = configurationFileProvider;
    }

    public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory, ScanArgumentsConfiguration.IScanArguments scanArguments)
    {
        DependencyResolutionConfiguration dependencyResolutionConfiguration = new();

        string configFilePath = _configurationFileProvider.GetConfigurationFilePath(baseDirectory, Constants.ConfigurationFileName);

        foreach (var filePath in GetManifests(relativeFilePaths))
        {
            // The key stays relative while the manifest path becomes absolute; base "/repo" with
            // "sub/x" gives "/repo/sub/x".
            dependencyResolutionConfiguration.FileResolveConfigurations.Add(filePath,
                new MavenResolveOptions(Path.Combine(baseDirectory,filePath), configFilePath));
        }

        return dependencyResolutionConfiguration.ToTask();
    }

    private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        // Only the file name is compared, so manifests match at any depth; with no matching paths
        // the configuration stays empty.
        return relativeFilePaths.Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase(Constants.ManifestFileName));
    }
}
