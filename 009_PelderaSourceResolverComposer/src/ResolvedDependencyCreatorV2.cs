/*
 * Builds ResolvedDependencyV2 records for Composer packages. The caller supplies the node id, the
 * module type is fixed to PackageManager, and both trailing flags are set to false.
 */
using System;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Composer
{
    public static class ResolvedDependencyCreatorV2
    {
        public static ResolvedDependencyV2 CreateComposer(Guid nodeId, string name, string version, bool isDirect, bool isDevelopment)
        {
            return new ResolvedDependencyV2(nodeId, name, version, isDirect, isDevelopment, ResolvingModuleType.PackageManager, false, false);
        }
    }
}
