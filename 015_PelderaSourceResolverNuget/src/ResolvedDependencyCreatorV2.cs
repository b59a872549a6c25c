/*
 * Same as ResolvedDependencyCreatorV1 but for ResolvedDependencyV2, which also takes a
 * caller-supplied node id. The development flag and the two later flags are fixed to false, and
 * the last optional arguments to default and null.
 */
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Nuget
{
    public static class ResolvedDependencyCreatorV2
    {
        public static ResolvedDependencyV2 CreateNuget(Guid nodeId, string name, string version, bool isDirect, IEnumerable<string> targetFrameworks)
        {
            return new ResolvedDependencyV2(
                nodeId,
                name,
                version,
                isDirect,
                false,
                ResolvingModuleType.Nuget,
                false,
                false,
                default,
                null,
                targetFrameworks);
        }
    }
}
