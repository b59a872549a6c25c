using System.IO;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Composer
{
    /// <summary>
    /// Hands each composer.json to ComposerDependencyResolver with the options its resolution
    /// configuration names; the lock file beside it is read by the resolver, not resolved on its own.
    /// </summary>
    public sealed class ComposerResolveOptionsAnalyzer : ResolutionConfigurationOptionsAnalyzer
    {
        public ComposerResolveOptionsAnalyzer() : base(new ComposerResolutionConfiguration())
        {
        }

        protected override bool IsManifest(string relativeFilePath) => Path.GetFileName(relativeFilePath) == Constants.ManifestFileName;
    }
}
