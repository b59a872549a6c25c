using System.Threading.Tasks;
using Peldera.SourceResolver.Composer.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Composer.Services
{
    public interface IComposerService : IDependencyService
    {
        /// <summary>
        /// Write-only in the interface; the fallback implementation's setter throws.
        /// </summary>
        string ComposerPath { set; }

        /// <summary>
        /// Returns an independent copy whose ComposerPath can be changed without affecting the
        /// original; the fallback implementation throws.
        /// </summary>
        IComposerService Clone();

        /// <summary>
        /// Generate dependencies tree
        /// /composer show --tree --format json
        /// </summary>
        /// <param name="projectDirectory"></param>
        /// <returns>Dependencies tree result</returns>
        Task<ComposerTreeResult> GenerateDependencyTree(string projectDirectory);

        /// <summary>
        /// Generate all dependencies list
        /// composer show --format json
        /// </summary>
        /// <param name="projectDirectory"></param>
        /// <returns>All Dependencies list result</returns>
        Task<ComposerListResult> GenerateAllDependencyList(string projectDirectory);

        /// <summary>
        /// Run composer install to get only production dependencies in composer.lock file.
        /// Generate production dependencies list.
        /// composer show --format json
        /// </summary>
        /// <param name="projectDirectory"></param>
        /// <returns>Production Dependencies list result</returns>
        Task<ComposerListResult> GenerateProductionDependencyList(string projectDirectory);

        /// <summary>
        /// Trims the manifest in place before composer reads it.
        /// </summary>
        void RemoveBomEncode(string composerJsonPath);

        /// <summary>
        /// fullFilePath is the manifest path; its directory is the working directory for every
        /// composer command.
        /// </summary>
        Task ResolveDependencies(IDependencyResolutionService dependencyResolutionService, string fullFilePath);
    }
}
