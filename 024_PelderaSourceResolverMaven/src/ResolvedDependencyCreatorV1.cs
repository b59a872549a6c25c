/*
 * Builds a V1 Maven dependency record whose name joins group and artifact ids with a colon. For
 * example, "org.a" and "lib" give "org.a:lib", and both ids are kept separately in the additional
 * data.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Maven
{
    public static class ResolvedDependencyCreatorV1
    {
        public static ResolvedDependencyV1 CreateMaven(string groupId, string artifactId, string version, bool isDirect, bool isDevelopment)
        {
            return new(groupId + ":" + artifactId, version, isDirect, isDevelopment, ResolvingModuleType.MavenCommandLine, false, false,
                new ResolvedDependencyAdditionalData
                {
                    ArtifactId = artifactId, GroupId = groupId
                });
        }
    }
}
