using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Nuget
{
    /// <summary>
    /// Hands each packages.config to NugetLegacyDependencyResolver, which reads it with no tool and
    /// so needs no nuget.config.
    /// </summary>
    public sealed class NugetLegacyResolveOptionsAnalyzer : ResolutionConfigurationOptionsAnalyzer
    {
        public NugetLegacyResolveOptionsAnalyzer() : base(new NugetLegacyResolutionConfiguration())
        {
        }
    }
}
