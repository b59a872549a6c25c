/*
 * Builds a V1 Gradle dependency whose name is "groupId:artifactId" and also stores both parts in
 * the additional data. Example: group "com.example" and artifact "lib" give "com.example:lib".
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Gradle
{
    public static class ResolvedDependencyCreatorV1
    {
        public static ResolvedDependencyV1 CreateGradle(string groupId, string artifactId, string version, bool isDirect, bool isDevelopment,
            bool isPluginDependency) =>
            new ResolvedDependencyV1(groupId + ":" + artifactId,
                version, isDirect, isDevelopment,
                ResolvingModuleType.Gradle, isPluginDependency, false,
                new ResolvedDependencyAdditionalData
                {
                    ArtifactId = artifactId,
                    GroupId = groupId
                });
    }
}
