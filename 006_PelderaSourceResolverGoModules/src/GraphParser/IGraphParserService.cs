using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.GoModules.GraphParser
{
    public interface IGraphParserService
    {
        /// <summary>
        /// Adds the modules of a "go mod graph" output, one "parent child" pair per line, and
        /// their links to the given service.
        /// </summary>
        void ParseGraph(IDependencyResolutionService dependencyResolutionService, string graph);
    }
}
