/*
 * Builds a V2 resolved dependency for a Bower package, with the node id, name, version and direct
 * flag supplied. It is always marked JavaScript, not development, not plugin, not test, and has no
 * additional data.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System;

namespace Peldera.SourceResolver.Bower
{
    public static class ResolvedDependencyCreatorV2
    {
        public static ResolvedDependencyV2 CreateBower(Guid nodeId, string name, string version, bool isDirect)
        {
            return new ResolvedDependencyV2(
                nodeId,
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
