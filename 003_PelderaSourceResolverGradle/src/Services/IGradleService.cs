using System.Threading.Tasks;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Gradle.Services
{
    /// <summary>
    /// Checks for Gradle (or its wrapper) and runs the dependencies report of the root project or
    /// of one module.
    /// </summary>
    public interface IGradleService
    {
        Task<bool> IsInstalled(string workingDirectory, bool useWrapper);

        Task<DependencyServiceResolutionResult<IGradleTextTreeRow>> ResolveDependencies(string workingDirectory, bool ignoreFailedDependencies, bool useWrapper = false);

        Task<DependencyServiceResolutionResult<IGradleTextTreeRow>> ResolveModuleDependencies(string workingDirectory, string moduleName, bool ignoreFailedDependencies, bool useWrapper = false);
    }
}
