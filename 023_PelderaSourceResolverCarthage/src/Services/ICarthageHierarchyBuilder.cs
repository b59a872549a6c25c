/*
 * Builds a dependency hierarchy from the parsed project manifest contents through a dependency
 * resolution service.
 */
namespace Peldera.SourceResolver.Carthage.Services
{
    using PackageManagersDomain.NewTreeBuilder;

    public interface ICarthageHierarchyBuilder
    {
        public void HierarchyBuilder(IDependencyResolutionService dependencyResolution, CarthageProjectFilesContent projectFilesContent);
    }
}
