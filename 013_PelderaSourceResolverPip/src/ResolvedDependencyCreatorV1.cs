using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Pip
{
    /// <summary>
    /// Builds a V1 pip dependency with the non-direct flags fixed: not dev, plugin or test, with
    /// no children or extra data.
    /// </summary>
    public static class ResolvedDependencyCreatorV1
    {
        public static ResolvedDependencyV1 CreatePip(
            string name,
            string version,
            bool isDirect)
            => new(
                name: name,
                version: version,
                isDirect: isDirect,
                isDevelopment: false,
                resolvingModuleType: ResolvingModuleType.Pip,
                isPluginDependency: false,
                isTestDependency: false,
                additionalData: null,
                children: null);
    }
}
