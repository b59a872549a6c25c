/*
 * Builds a ResolvedDependencyV1 for a NuGet package from name, version, directness and target
 * frameworks. The development flag and the two later flags are fixed to false, and the last
 * optional arguments to default and null.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Nuget {
    public static class ResolvedDependencyCreatorV1 
    {
        public static ResolvedDependencyV1 CreateNuget(string name, string version, bool isDirect, IEnumerable<string> targetFrameworks)
        {
            return new ResolvedDependencyV1(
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
