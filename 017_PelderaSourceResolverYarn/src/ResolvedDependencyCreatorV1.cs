/*
 * Builds a Yarn-tagged ResolvedDependencyV1 from a node id, name, version and flags, and wraps the
 * optional resolved URL (null by default) in the additional data object.
 */
using System;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Yarn
{
    public static class ResolvedDependencyCreatorV1
    {
        public static ResolvedDependencyV1 CreateYarn(
            Guid nodeId,
            string name,
            string version,
            bool isDevelopment,
            bool isDirect,
            string resolvedUrl = null)
        {
            // isDirect is passed before isDevelopment, the reverse of this method's parameter
            // order.
            return new ResolvedDependencyV1(nodeId, name, version, isDirect, isDevelopment, ResolvingModuleType.Yarn,
                new ResolvedDependencyAdditionalData
                {
                    ResolvedUrl = resolvedUrl
                });
        }
    }
}
