/*
 * Builds a V2 Gradle dependency tied to a tree node id. The name is "groupId:artifactId", and both
 * parts are also stored in the additional data.
 */
using System;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Gradle
{
    public static class ResolvedDependencyCreatorV2
    {
        /// <summary>
        /// artifactId comes before groupId in this signature, the reverse of the V1 creator, but
        /// the name still puts the group first.
        /// </summary>
        public static ResolvedDependencyV2 CreateGradle(Guid nodeId, string version, bool isDirect, bool isDevelopment,
            bool isPluginDependency, string artifactId, string groupId) =>
            new ResolvedDependencyV2(nodeId, groupId + ":" + artifactId,
                version, isDirect, isDevelopment,
                ResolvingModuleType.Gradle, isPluginDependency, false,
                new ResolvedDependencyAdditionalData
                {
                    ArtifactId = artifactId,
                    GroupId = groupId
                });
    }
}
