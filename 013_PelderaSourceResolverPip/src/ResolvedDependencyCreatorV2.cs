using System;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Pip
{
    /// <summary>
    /// Builds a V2 pip dependency under the given node id, with dev, root and transitive-locked
    /// flags false and no children, extra data or issues.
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
                isDev: false,
                type: ResolvingModuleType.Pip,
                isTransitiveLocked: false,
                isRoot: false,
                additionalData: null,
                children: null,
                issuesDescriptions: null);
    }
}
