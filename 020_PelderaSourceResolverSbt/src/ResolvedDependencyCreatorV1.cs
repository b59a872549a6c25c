/*
 * Builds a version 1 resolved sbt dependency whose name joins organization and module with a
 * colon, e.g. "org.foo" and "bar" give "org.foo:bar", tagged with the package_1_0_0 module type.
 */
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Sbt;

public static class ResolvedDependencyCreatorV1
{
    public static ResolvedDependencyV1 CreateSbt(
        string organization,
        string name,
        string version,
        bool isDirect,
        bool isDevelopment
    )
    {
        return new ResolvedDependencyV1(
            $"{organization}:{name}",
            version,
            isDirect,
            isDevelopment,
            ResolvingModuleType.package_1_0_0
        );
    }
}
