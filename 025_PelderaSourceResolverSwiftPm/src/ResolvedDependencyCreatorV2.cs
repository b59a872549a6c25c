using System;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.SwiftPm
{
    public static class ResolvedDependencyCreatorV2
    {
        /// <summary>
        /// Builds a SwiftPm node that is never a handler and never in exclusion-file scope. The
        /// order differs from the constructor: isDevelopment comes before isDirect here and is
        /// swapped when passed on.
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
                handler: false,
                inExclusionFilesScope: false,
                additionalData: new ResolvedDependencyAdditionalData()
                {
                    ResolvedUrl = resolvedUrl,
                });
    }
}
