using System.Threading.Tasks;
using Peldera.SourceResolver.Npm.Models;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Npm.Services
{
    public interface INpmService : IDependencyService
    {
        /// <summary>
        /// Runs `npm install` in the folder; throws InstallDependenciesFailureException when it fails.
        /// </summary>
        Task RunInstallCommand(string workingDirectory);

        /// <summary>
        /// The installed tree of the folder from `npm ls --json --all`; throws
        /// BuildDependenciesHierarchyException when npm prints no tree.
        /// </summary>
        Task<NpmListJsonResult> ListDependencies(string workingDirectory);
    }
}
