/*
 * Builds a Yarn-tagged ResolvedDependencyV2 the same way as the V1 factory, and wraps the optional
 * resolved URL in the additional data object.
 */
using System;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Yarn
{
    public static class ResolvedDependencyCreatorV2
    {
        public static ResolvedDependencyV2 CreateYarn(
            Guid nodeId,
            string name,
            string version,
            bool isDevelopment,
            bool isDirect,
            string resolvedUrl = null)
        {
            // isDirect is passed before isDevelopment, the reverse of this method's parameter
            // order, and the two extra flags are always false.
            return new ResolvedDependencyV2(nodeId, name, version, isDirect, isDevelopment, ResolvingModuleType.Yarn,
                false, false,
                new ResolvedDependencyAdditionalData
                {
                    ResolvedUrl = resolvedUrl
                });
        }
    }
}
