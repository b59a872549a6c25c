/*
 * Builds an Ivy ResolvedDependencyV2 whose name is the organization and name joined by a colon, so
 * grp and lib give grp:lib. Version and flags pass through unchanged.
 */
using System;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Ivy
{
    public static class ResolvedDependencyCreatorV2
    {
        public static ResolvedDependencyV2 CreateIvy(Guid nodeId, string organization, string name, string version, bool isDirect, bool isDevelopment)
        {  
            return new ResolvedDependencyV2(nodeId, organization + ":" + name, version, isDirect, isDevelopment, ResolvingModuleType.Ivy);
        }
    }
}
