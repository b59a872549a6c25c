/*
 * Builds ResolvedDependencyV1 records for Composer packages, fixing the module type to
 * PackageManager and both trailing flags to false, so callers supply only identity and
 * direct/development status.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Composer
{
    public static class ResolvedDependencyCreatorV1
    {
        public static ResolvedDependencyV1 CreateComposer(string name, string version, bool isDirect, bool isDevelopment)
        {
            return new ResolvedDependencyV1(name, version, isDirect, isDevelopment, ResolvingModuleType.PackageManager, false, false);
        }
    }
}
