using System;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.SwiftPm
{
    public static class ResolvedDependencyCreatorV2
    {
        /// <summary>
        /// Builds a SwiftPm node that is neither a plugin nor a test dependency. The order differs
        /// from the constructor: isDevelopment comes before isDirect here and is swapped when
        /// passed on.
        /// </summary>
        public static ResolvedDependencyV2 CreateSwiftPm(
            Guid nodeId,
            string name,
            string version,
            bool isDevelopment,
            bool isDirect,
            string resolvedUrl = null) =>
            new ResolvedDependencyV2(
                nodeId,
                name,
                version,
                isDirect,
                isDevelopment,
                ResolvingModuleType.SwiftPm,
                additionalData: new ResolvedDependencyAdditionalData()
                {
                    ResolvedUrl = resolvedUrl,
                });
    }
}
