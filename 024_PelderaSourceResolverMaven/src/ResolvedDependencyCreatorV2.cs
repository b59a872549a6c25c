/*
 * Builds a V2 Maven dependency record like the V1 creator does, with the "group:artifact" name and
 * separate ids. It also adds the caller's nodeId so the record can be placed in the dependency
 * tree.
 */
using System;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Maven
{
    public static class ResolvedDependencyCreatorV2
    {
        public static ResolvedDependencyV2 CreateMaven(Guid nodeId, string groupId, string artifactId, string version, bool isDirect, bool isDevelopment)
        {
            return new(nodeId, groupId + ":" + artifactId, version, isDirect, isDevelopment, ResolvingModuleType.MavenCommandLine, false, false,
                new ResolvedDependencyAdditionalData
                {
                    ArtifactId = artifactId, GroupId = groupId
                });
        }
    }
}
