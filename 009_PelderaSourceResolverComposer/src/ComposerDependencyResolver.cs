/*
 * Resolves a Composer manifest into a dependency result, either as a flat V1 list built here or
 * through the shared resolution service for the newer tree form. Both public entry points make one
 * attempt with the main Composer service. When partial results are enabled and a fallback service
 * exists, they retry with the fallback if the first attempt ended in Error or Timeout or found no
 * dependencies. A fallback success after an Error or Timeout is downgraded to PartialSuccess. The
 * V1 path reads the Composer tree plus the full and production package lists and folds them into a
 * dictionary keyed by dependency id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.Composer.Models;
using Peldera.SourceResolver.Composer.Services;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging;
using Peldera.Infra;

namespace Peldera.SourceResolver.Composer
{
    public sealed class ComposerDependencyResolver : IDependencyResolver
    {
        /// <summary>
        /// Read once at construction; only ShouldResolvePartialResults is consulted, both to allow
        /// the fallback retry and to pick the log level for unexpected errors in the new-tree path.
        /// </summary>
        private readonly IScanArguments _scanArguments;
        private readonly IComposerService _composerService;
        
        private const string ComposerPartialResultFallbackPath = @"/bin/cx-composer-cli";
        /// <summary>
        /// None unless the file at the fixed path exists on a non-Windows host; both entry points
        /// test HasValue before reading Value.
        /// </summary>
        private readonly Maybe<IComposerService> _composerPartialResultFallbackService;

        /// <summary>
        /// Stateful builder used only by the new-tree path: each attempt resets it, fills it and
        /// ends it to obtain the result.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;

        public ComposerDependencyResolver(
            IComposerService composerService,
            ComposerPartialResultFallbackService.Factory composerPartialResultFallbackServiceFactory,
            IScanArgumentsProvider scanArgumentsProvider, IDependencyResolutionService dependencyResolutionService)
        {
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _composerService = composerService;
            
            _dependencyResolutionService = dependencyResolutionService;

            // On Windows the file check is skipped entirely, so the path stays null and no
            // fallback is created there.
            var fullFallbackPath = !OperatingSystem.IsWindows() && File.Exists(ComposerPartialResultFallbackPath)
                ? ComposerPartialResultFallbackPath
                : null;

            // A null path yields None; otherwise the injected factory builds the fallback service
            // around that path.
            _composerPartialResultFallbackService = fullFallbackPath.IsNullOrWhitespace()
                ? Maybe<IComposerService>.None
                : Maybe<IComposerService>.Set(composerPartialResultFallbackServiceFactory(fullFallbackPath));
        }

        /// <summary>
        /// Example: the first attempt throws an unexpected exception, so its status is Error and
        /// hasFailure is true; with partial results enabled and a fallback present the retry runs,
        /// and if it returns Success the status becomes PartialSuccess. resolveOptions is not used
        /// here.
        /// </summary>
        public async Task<DependencyResolutionResult> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
        {
            // Disposed when the method returns, so the child metadata scope covers both attempts.
            using var internalScope = scope.StartNewScope(nameof(ComposerDependencyResolver));
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
            
            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

            var result = await TryResolveDependencies(_composerService, relativeFilePath, fullFilePath);

            // Both flags come from the first attempt and are kept; hasFailure later decides
            // whether a fallback success is marked partial. A first result with status Failed or
            // UnsupportedFileExtension is not counted as failed, but it has zero dependencies, so
            // it still triggers the fallback.
            var noDependencies = EmptyDependencies(result);
            var hasFailure = HasDependencyResolutionFailed(result);
            
            // Return the first result unless partial results are enabled, a fallback exists, and
            // the first attempt either failed or found nothing.
            if(!_scanArguments.ShouldResolvePartialResults ||
               !_composerPartialResultFallbackService.HasValue ||
               !hasFailure && !noDependencies)
            {
                return result;
            }

            Logger.Warning($"Could not resolve {relativeFilePath} in standard way, working with fallback logic");
            // The fallback result replaces the first one entirely, even when the retry ends with a
            // worse status.
            result = await TryResolveDependencies(_composerPartialResultFallbackService.Value, relativeFilePath, fullFilePath);
            
            // Only a rescue from Error or Timeout is marked partial; a retry after an empty but
            // successful first attempt keeps Success.
            if (hasFailure && result.DependencyResolverStatus == DependencyResolverStatus.Success)
            {
                MarkAsPartialResult(result);
            }
            
            return result;
        }
        
        /// <summary>
        /// Same retry rules as ResolveDependencies, but each attempt goes through the shared
        /// resolution service and returns whatever EndDependencyResolution produces.
        /// </summary>
        public async Task<DependencyResolutionResult> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            using var internalScope = scope.StartNewScope(nameof(ComposerDependencyResolver));
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
            
            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

            var result = await TryResolveDependenciesNewTree(_composerService, relativeFilePath, fullFilePath);

            var noDependencies = EmptyDependencies(result);
            var hasFailure = HasDependencyResolutionFailed(result);
            
            if(!_scanArguments.ShouldResolvePartialResults ||
               !_composerPartialResultFallbackService.HasValue ||
               !hasFailure && !noDependencies)
            {
                return result;
            }

            Logger.Warning($"Could not resolve {relativeFilePath} in standard way, working with fallback logic");
            // TryResolveDependenciesNewTree resets the shared service first, so nothing collected
            // by the first attempt carries into this result.
            result = await TryResolveDependenciesNewTree(_composerPartialResultFallbackService.Value, relativeFilePath, fullFilePath);
            
            if (hasFailure && result.DependencyResolverStatus == DependencyResolverStatus.Success)
            {
                MarkAsPartialResult(result);
            }
            
            return result;
        }

        /// <summary>
        /// Resolver failed only if it ended with one of the error statuses
        /// </summary>
        /// <param name="result"></param>
        private static bool HasDependencyResolutionFailed(DependencyResolutionResult result)
        {
            // Failed, which is set when Composer is not installed, and UnsupportedFileExtension
            // both return false here, as does any other status.
            return result.DependencyResolverStatus switch
            {
                DependencyResolverStatus.Error => true,
                DependencyResolverStatus.Timeout => true,
                _ => false
            };
        }

        private static bool EmptyDependencies(DependencyResolutionResult result)
        {
            // A null result counts as not empty, so on its own it never triggers the fallback.
            return result is not null &&
                   result.GetDependenciesCount() == 0;
        }

        private static void MarkAsPartialResult(DependencyResolutionResult result)
        {
            // Changes the passed result in place; the caller returns that same object.
            result.DependencyResolverStatus = DependencyResolverStatus.PartialSuccess;
        }
        
        private static readonly IExtendedLogger Logger = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The status starts as Failed, so the early return for a missing Composer install reports
        /// Failed with an empty list. A PackageManagerException keeps its own status; any other
        /// exception becomes Error.
        /// </summary>
        private async Task<DependencyResolutionResult> TryResolveDependencies(IComposerService service, string relativeFilePath, string fullFilePath)
        {
            var dependencyResolutionResult = new DependencyResolutionResultV1
            {
                PackageManagerFile = relativeFilePath,
                ResolvingModuleType = ResolvingModuleType.PackageManager,
                DependencyResolverStatus = DependencyResolverStatus.Failed
            };

            // Any file name other than the manifest stops here with UnsupportedFileExtension and
            // no dependencies.
            if (!ShouldResolveFile(fullFilePath))
            {
                dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.UnsupportedFileExtension;
                return dependencyResolutionResult;
            }

            // No exception is raised in this case; the result keeps its Failed status and an empty
            // dependency list.
            if (!await _composerService.IsInstalled())
            {
                Logger.Error("Composer package manager is not installed");
                return dependencyResolutionResult;
            }

            try
            {
                // Success is set only after the whole list has been added; an exception thrown
                // while resolving leaves the status chosen by a catch block.
                dependencyResolutionResult.Dependencies.AddRange(await ResolveFileDependencies(service, fullFilePath));
                
                dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.Success;
            }
            catch (PackageManagerException ex)
            {
                ex.Log(Logger);

                // The exception carries its own status, so whether the caller later treats it as a
                // failure depends on that value.
                dependencyResolutionResult.DependencyResolverStatus = ex.Status;
                dependencyResolutionResult.Message = $"Composer package manager failed - {ex.Message}";
            }
            catch (Exception ex)
            {
                Logger.Error("ComposerDependencyResolver failed.", ex);
                dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.Error;
                dependencyResolutionResult.Message = $"ComposerDependencyResolver failed - {ex.Message}";
            }

            return dependencyResolutionResult;
        }
        
        /// <summary>
        /// Same steps as TryResolveDependencies, but the state lives in the injected resolution
        /// service instead of a local result object.
        /// </summary>
        private async Task<DependencyResolutionResult> TryResolveDependenciesNewTree(
            IComposerService composerService, string relativeFilePath, string fullFilePath)
        {
            // Reset must come first, because the same service is reused by the first attempt and
            // by the fallback, and the setters below should describe only the current attempt.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.PackageManager);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            
            if (!ShouldResolveFile(fullFilePath))
            {
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.UnsupportedFileExtension);
                // Each exit calls EndDependencyResolution, which turns the data gathered by the
                // service into the returned result.
                return _dependencyResolutionService.EndDependencyResolution();
            }

            if (!await _composerService.IsInstalled())
            {
                Logger.Error("Composer package manager is not installed");
                return _dependencyResolutionService.EndDependencyResolution();
            }

            try
            {
                // The Composer service receives the resolution service and fills it directly
                // instead of returning a list.
                await composerService.ResolveDependencies(_dependencyResolutionService, fullFilePath);
                
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
            }
            catch (PackageManagerException ex)
            {
                ex.Log(Logger);

                _dependencyResolutionService.SetDependencyResolverStatus(ex.Status);
                _dependencyResolutionService.SetMessage($"Composer package manager failed - {ex.Message}");
            }
            catch (Exception ex)
            {
                // When partial results are enabled a fallback may follow, so the failure is logged
                // at info level without the exception instead of as an error.
                if (_scanArguments.ShouldResolvePartialResults)
                {
                    Logger.Info($"Could not resolve in standard way, working with fallback logic", null);
                }
                else
                {
                    Logger.Error("ComposerDependencyResolver failed.", ex);
                }

                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Error);
                _dependencyResolutionService.SetMessage($"ComposerDependencyResolver failed - {ex.Message}");
            }

            return _dependencyResolutionService.EndDependencyResolution();
        }

        /// <summary>
        /// Composer is run against the manifest's directory, so only the directory part of the path
        /// is passed on.
        /// </summary>
        private Task<IReadOnlyCollection<ResolvedDependencyV1>> ResolveFileDependencies(IComposerService service, string composerJsonFileFullPath)
        {
            return ResolveDependenciesRecursively(service, Path.GetDirectoryName(composerJsonFileFullPath));
        }

        private async Task<IReadOnlyCollection<ResolvedDependencyV1>> ResolveDependenciesRecursively(IComposerService service, string projectDirectory)
        {
            // Keyed by dependency id, so a package reached through several parents is stored once.
            var dependencies = new Dictionary<ResolvedDependencyId, ResolvedDependencyV1>();

            var composerFile = Path.Combine(projectDirectory, Constants.ManifestFileName);
            // Cleaned before any Composer command reads the manifest in this directory.
            service.RemoveBomEncode(composerFile);

            // The three Composer queries run one after another. The tree gives the structure, the
            // full list gives the installed versions, and the production list separates runtime
            // packages from development ones.
            var composerDependencyTree = await service.GenerateDependencyTree(projectDirectory);
            var composerAllList = await service.GenerateAllDependencyList(projectDirectory);
            var composerProdList = await service.GenerateProductionDependencyList(projectDirectory);

            // Each top-level tree entry is treated as direct; its descendants are recursed with
            // isDirect false.
            foreach (var dependency in composerDependencyTree.Dependencies)
            {
                ExtractDependenciesRecursive(dependency, dependencies, composerAllList, composerProdList,
                    isDirect: true);
            }

            // The dictionary's values are copied into a new list, with no promised order.
            return dependencies.Values.ToList();
        }

        /// <summary>
        /// Recursion finishes before the parent is stored, so children land in
        /// extractedDependencies before their parents.
        /// </summary>
        private static void ExtractDependenciesRecursive(ComposerDependency dependency, IDictionary<ResolvedDependencyId, ResolvedDependencyV1> extractedDependencies,
            ComposerListResult composerAllList, ComposerListResult composerProdList, bool isDirect)
        {
            // A package missing from the full list has no version to report, so it and its whole
            // subtree are skipped.
            if (!composerAllList.Dependencies.Any(x => x.Name == dependency.Name))
            {
                return;
            }

            // The version comes from the full list, not from the tree node.
            var composerProject = composerAllList.Dependencies.First(x => x.Name == dependency.Name);

            // Any package absent from the production list is marked as a development dependency.
            bool isDevelopment = composerProdList.Dependencies.FirstOrDefault(x => x.Name == dependency.Name) is null;
            var parent = ResolvedDependencyCreatorV1.CreateComposer(dependency.Name, composerProject.Version, isDirect, isDevelopment);
            
            foreach (var childDependency in dependency.Dependencies)
            {
                var exists = composerAllList.Dependencies.FirstOrDefault(x => x.Name == childDependency.Name);
                // Children not in the full list are neither linked nor recursed into.
                if (exists is not null)
                {
                    parent.AddChild(new ResolvedDependencyId(childDependency.Name, exists.Version));
                    ExtractDependenciesRecursive(childDependency, extractedDependencies, composerAllList, composerProdList, false);
                }
            }

            // fix for duplicate entries
            if (extractedDependencies.ContainsKey(parent.Id) && dependency.Dependencies.None())
            {
                return;
            }
            
            // Otherwise a node with an already stored id replaces the earlier entry, taking over
            // its isDirect and isDevelopment flags.
            extractedDependencies[parent.Id] = parent;
        }

        private static bool ShouldResolveFile(string fullFilePath)
        {
            // Only the file name is compared, ignoring case; the directory plays no part.
            var supported = Path.GetFileName(fullFilePath).EqualsIgnoreCase(Constants.ManifestFileName);
            if (!supported)
            {
                Logger.Debug($"ComposerService skipped {fullFilePath}");
            }

            return supported;
        }
    }
}
