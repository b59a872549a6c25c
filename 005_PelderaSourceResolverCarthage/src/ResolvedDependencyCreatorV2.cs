/*
 * Builds resolved dependency records tagged with the Carthage module type from caller-supplied
 * identity and flags.
 */
using System;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Carthage
{
    public static class ResolvedDependencyCreatorV2
    {
        /// <summary>
        /// Every Carthage dependency gets the same two false flags and three nulls; only the first
        /// five arguments vary.
        /// </summary>
        public static ResolvedDependencyV2 CreateCarthage(Guid nodeId, string name, string version, bool isDirect, bool isDevelopment) => new ResolvedDependencyV2(
            nodeId, name, version, isDirect, isDevelopment, ResolvingModuleType.Carthage, false, false, null, null, null);
    }
}
