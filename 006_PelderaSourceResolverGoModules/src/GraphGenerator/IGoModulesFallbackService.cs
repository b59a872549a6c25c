using System.Threading.Tasks;

namespace Peldera.SourceResolver.GoModules.GraphGenerator
{
    public interface IGoModulesFallbackService
    {
        /// <summary>
        /// Rewrites the manifest without its requirements, then adds them back one at a time,
        /// skipping those that cannot be had.
        /// </summary>
        Task ApplyFallbackSystem(string manifestFilePath, string originalFileContent);
    }
}
