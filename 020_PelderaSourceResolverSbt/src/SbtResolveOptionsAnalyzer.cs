using System.IO;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Sbt;

/// <summary>
/// Hands each build.sbt to SbtDependencyResolver. The resolver takes no options of its own, so each
/// manifest gets the plain options naming the package manager and the resolver.
/// </summary>
public sealed class SbtResolveOptionsAnalyzer : ResolutionConfigurationOptionsAnalyzer
{
    public SbtResolveOptionsAnalyzer() : base(new SbtResolutionConfiguration())
    {
    }

    protected override bool IsManifest(string relativeFilePath) => Path.GetFileName(relativeFilePath) == SbtResolutionConfiguration.ManifestFileName;
}
