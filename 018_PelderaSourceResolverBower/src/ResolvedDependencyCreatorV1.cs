/*
 * Builds a V1 resolved dependency for a Bower package, with the name, version and direct flag
 * supplied. It is always marked JavaScript, not development, not plugin, not test, and has no
 * additional data.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Bower
{
    public static class ResolvedDependencyCreatorV1
    {
        public static ResolvedDependencyV1 CreateBower(string name, string version, bool isDirect)
        {
            return new ResolvedDependencyV1(
                name: name,
                version: version,
                isDirect: isDirect,
                isDevelopment: false,
                resolvingModuleType: ResolvingModuleType.JavaScript,
                isPluginDependency: false,
                isTestDependency: false,
                additionalData: null);
        }
    }
}
