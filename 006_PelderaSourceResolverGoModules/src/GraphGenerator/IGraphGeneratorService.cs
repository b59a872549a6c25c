using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.Diagnostics;

namespace Peldera.SourceResolver.GoModules.GraphGenerator
{
    public interface IGraphGeneratorService
    {
        /// <summary>
        /// Prints the module graph of the manifest's module. Throws PrerequisiteException when go
        /// is not available, and another exception when the graph cannot be made.
        /// </summary>
        Task<GraphGenerationResult> GenerateDependenciesGraph(IScanMetadataCollectionScope scope, string baseDirectory,
            string relativeFilePath, GoModulesResolveOptions resolveOptions);

        /// <summary>
        /// Prints the module graph after the fallback has added the requirements one at a time;
        /// the manifest is given back its content afterwards.
        /// </summary>
        Task<GraphGenerationResult> GenerateDependenciesGraphFallback(IScanMetadataCollectionScope scope, string baseDirectory,
            string relativeFilePath);
    }
}
