/*
 * Builds a ResolvedDependencyV2 for a Carthage package. The caller's id, name, version and flags
 * pass straight through; the module type is fixed to ResolvingModuleType.Default and both trailing
 * arguments to false.
 */
using Peldera.SourceResolver.PackageManagersDomain;

using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

using System;

namespace Peldera.SourceResolver.Carthage
{
    public static class ResolvedDependencyCreatorV2
    {
        public static ResolvedDependencyV2 CreateCarthage(Guid nodeId, string name, string version, bool isDirect,
            bool isDevelopment)
        {
            return new ResolvedDependencyV2(
                nodeId,
                name,
                version,
                isDirect,
                isDevelopment,
                ResolvingModuleType.Default,
                false,
                false
            );
        }
    }
}
