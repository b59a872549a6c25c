/*
 * Kinds of dependency entry, parsed from the lock file's type strings.
 */
namespace Peldera.SourceResolver.Nuget.Models
{
    public enum NugetDependencyType
    {
        Transitive,
        Direct,
        Project,
        CentralTransitive
    }
}
