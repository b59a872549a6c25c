using System;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Pip
{
    /// <summary>
    /// Builds a V2 pip dependency under the given node id, with dev, plugin and test flags false
    /// and no children or extra data.
    /// </summary>
    public static class ResolvedDependencyCreatorV2
    {
        public static ResolvedDependencyV2 CreatePip(
            Guid nodeId,
            string name,
            string version,
            bool isDirect)
            => new(
                nodeId: nodeId,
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
