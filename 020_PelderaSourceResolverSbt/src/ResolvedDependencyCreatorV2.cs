/*
 * Builds a version 2 resolved sbt dependency tied to a tree node id, naming it the same way as the
 * V1 creator does, organization and module joined by a colon, with the package_1_0_0 module type.
 */
using System;
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Sbt;

public static class ResolvedDependencyCreatorV2
{
    public static ResolvedDependencyV2 CreateSbt(
        Guid nodeId,
        string organization,
        string name,
        string version,
        bool isDirect,
        bool isDevelopment
    )
    {
        return new ResolvedDependencyV2(
            nodeId,
            $"{organization}:{name}",
            version,
            isDirect,
            isDevelopment,
            ResolvingModuleType.package_1_0_0
        );
    }
}
