/*
 * Looks up a resolved dependency by exact id name and returns the first match among the result's
 * dependencies, or the default value when none matches.
 */
using System.Linq;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Carthage.Extensions
{
    public static class CarthageTreeExtensions
    {
        public static ResolvedDependency FindPackageByName(this DependencyResolutionResult result, string name) =>
            result.GetDependencies().FirstOrDefault(currentDependency => currentDependency.Id.Name == name);
    }
}
