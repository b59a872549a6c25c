using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Sbt;

/// <summary>
/// Hands each build.sbt to SbtDependencyResolver. The resolver takes no options of its own, so each
/// manifest gets the plain options naming the package manager and the resolver.
/// </summary>
public sealed class SbtResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory,
        IScanArguments scanArguments)
    {
        var configuration = new DependencyResolutionConfiguration();
        foreach (var filePath in relativeFilePaths.Where(path => Path.GetFileName(path) == SbtResolutionConfiguration.ManifestFileName).Distinct())
        {
            configuration.FileResolveConfigurations.Add(filePath, new ResolveOptions(DependencyType.sbt, nameof(SbtDependencyResolver)));
        }

        return configuration.ToTask();
    }
}
