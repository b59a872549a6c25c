/*
 * Builds dependency records for NuGet packages in two model shapes. Each factory fills in the
 * caller's name, version, direct flag and target frameworks, and fixes every other constructor
 * argument. The V2 factory differs only in taking a node identifier first.
 */
namespace Peldera.SourceResolver.Nuget
{
    public static class ResolvedDependencyCreatorV1
    {
        public static Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan.ResolvedDependencyV1 CreateNuget(string name, string version, bool isDirect, System.Collections.Generic.IEnumerable<string> targetFrameworks)
        {
            // The false and null values are passed by position, so any reordering of those
            // constructor parameters must be matched here.
            return new Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan.ResolvedDependencyV1(
                name,
                version,
                isDirect,
                false,
                Peldera.SourceResolver.PackageManagersDomain.ResolvingModuleType.Nuget,
                false,
                false,
                null,
                null,
                targetFrameworks);
        }
    }
    public static class ResolvedDependencyCreatorV2
    {
        /// <summary>
        /// Uses the same fixed values as the V1 factory, with the caller's nodeId placed before the
        /// name.
        /// </summary>
        public static Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan.ResolvedDependencyV2 CreateNuget(System.Guid nodeId, string name, string version, bool isDirect, System.Collections.Generic.IEnumerable<string> targetFrameworks)
        {
            // TargetFrameworks is passed through without a null or empty check.
            return new Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan.ResolvedDependencyV2(
                nodeId,
                name,
                version,
                isDirect,
                false,
                Peldera.SourceResolver.PackageManagersDomain.ResolvingModuleType.Nuget,
                false,
                false,
                null,
                null,
                targetFrameworks);
        }
    }
}
