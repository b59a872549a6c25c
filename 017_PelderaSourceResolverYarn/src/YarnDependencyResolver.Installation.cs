using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Yarn
{
    /// <summary>
    /// The install path: `yarn install` writes yarn.lock, which is then parsed. When the install
    /// fails and partial results are allowed, the fallback re-adds the dependencies one by one and
    /// the lock file they leave is parsed, with the status PartialResults; otherwise the failure
    /// goes to the caller.
    /// </summary>
    public sealed partial class YarnDependencyResolver
    {
        private async Task<(DependencyResolverStatus, IEnumerable<ResolvedDependencyV1>)> ResolveDependenciesWithInstallation(string workingDirectory, string lockFilePath)
        {
            try
            {
                return (DependencyResolverStatus.Success, await TryResolveDependencies(workingDirectory));
            }
            catch (BuildDependenciesHierarchyException exception) when (_scanArguments.ShouldResolvePartialResults)
            {
                exception.Log(Logger);
                Logger.Info($"Writing {lockFilePath} with the fallback logic");
                return (DependencyResolverStatus.PartialResults, await UseFallbackSystem(workingDirectory));
            }
        }

        private async Task ResolveDependenciesWithInstallation(IDependencyResolutionService dependencyResolutionService, string workingDirectory, string lockFilePath)
        {
            try
            {
                await _yarnService.RunBuildCommand(workingDirectory, false);
                dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
            }
            catch (BuildDependenciesHierarchyException exception) when (_scanArguments.ShouldResolvePartialResults)
            {
                exception.Log(Logger);
                Logger.Info($"{nameof(YarnDependencyResolver)} could not resolve {workingDirectory} in standard way, writing {lockFilePath} with fallback logic");
                await _yarnFallbackService.ApplyFallbackSystem(Path.Combine(workingDirectory, Constants.ManifestFileName), ignoreDevDependencies: false);
                dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.PartialResults);
            }

            _yarnDependenciesProvider.ParseYarnLockFile(dependencyResolutionService, workingDirectory);
        }
    }
}
