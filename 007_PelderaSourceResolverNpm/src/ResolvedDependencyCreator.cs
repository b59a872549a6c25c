/*
 * Factory helpers that build npm resolved-dependency records in two shapes, the second adding a
 * node id.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using System;

namespace Peldera.SourceResolver.Npm
{
    public static class ResolvedDependencyCreatorV1
    {
        /// <summary>
        /// Fixes the module type to Npm, passes false for both trailing flags, and wraps the
        /// optional URL in an additional-data object.
        /// </summary>
        public static ResolvedDependencyV1 CreateNpm(string name, string version, bool isDirect, bool isDevelopment, string resolvedUrl = null)
        {
            return new ResolvedDependencyV1(name, version, isDirect, isDevelopment,
                ResolvingModuleType.Npm, false, false, new ResolvedDependencyAdditionalData { ResolvedUrl = resolvedUrl });
        }
    }

    public static class ResolvedDependencyCreatorV2
    {
        /// <summary>
        /// nodeId passes through unchanged; when resolvedUrl is omitted the additional-data object
        /// is still created, holding a null ResolvedUrl.
        /// </summary>
        public static ResolvedDependencyV2 CreateNpm(Guid nodeId, string name, string version, bool isDirect, bool isDevelopment, string resolvedUrl = null)
        {
            return new ResolvedDependencyV2(nodeId, name, version, isDirect, isDevelopment,
                ResolvingModuleType.Npm, false, false, new ResolvedDependencyAdditionalData { ResolvedUrl = resolvedUrl });
        }
    }
}
