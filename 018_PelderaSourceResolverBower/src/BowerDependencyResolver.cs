/*
 * Resolves the dependencies of a bower.json manifest through IBowerService and returns them as a
 * dependency resolution result, in two shapes. ResolveDependencies fills a
 * DependencyResolutionResultV1 with the flat list built by TextTreeDependencyResolver.
 * ResolveDependenciesNewTree passes the same tree rows, together with a
 * DependencyResolutionService that gathers status and message, to TextTreeDependencyResolverV2.
 * Both first call CheckPreRequisites, which checks the arguments and that bower is installed, and
 * then read the tree from the manifest's folder using the config path from BowerResolveOptions.
 * Package manager failures are caught, logged and turned into a status and message rather than
 * thrown.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Bower.Services;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using Peldera.Infra;

namespace Peldera.SourceResolver.Bower
{
    public sealed class BowerDependencyResolver : IDependencyResolver
    {
        private readonly IBowerService _bowerService;
        private readonly IExtendedLogger _logger;

        public BowerDependencyResolver(IBowerService bowerService, IExtendedLogger logger)
        {
            _bowerService = bowerService;
            _logger = logger;
        }

        /// <summary>
        /// Each call opens its own metadata scope. The finally disposes it on every exit, including
        /// the early return and anything thrown by the option check.
        /// </summary>
        public async Task<DependencyResolutionResult> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
        {
            var internalScope = scope.StartNewScope(nameof(BowerDependencyResolver));

            DependencyResolutionResultV1 dependencyResolutionResult;
            try
            {
                var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
                // CheckPreRequisites builds a V1 result by default, so this cast yields that
                // object, which is filled below and returned.
                dependencyResolutionResult = await CheckPreRequisites(baseDirectory, relativeFilePath) as DependencyResolutionResultV1;
                // When bower is not installed, CheckPreRequisites reports FailureNoPackageFile,
                // and the result goes back with no dependencies and no message.
                if (dependencyResolutionResult == null ||
                    dependencyResolutionResult.DependencyResolverStatus == DependencyResolverStatus.FailureNoPackageFile)
                {
                    return dependencyResolutionResult;
                }

                // This sits outside the inner try, so anything it throws reaches the caller
                // instead of becoming a Failure status. The scope is still disposed.
                Ensure.That(
                    $"{nameof(resolveOptions)} is not {nameof(BowerResolveOptions)}",
                    resolveOptions is BowerResolveOptions);
                var options = resolveOptions as BowerResolveOptions;
                try
                {
                    // The tree is resolved in the folder holding bower.json, not in baseDirectory.
                    // For example, base /repo with web/bower.json runs in /repo/web.
                    var directory = Path.GetDirectoryName(fullFilePath);
                    var resolvedDependenciesV1 = TextTreeDependencyResolver<BowerTextTreeRow>.ResolveTreeDependencies(
                        await _bowerService.ResolveDependencyTree(directory, options?.ConfigFilePath));
                    dependencyResolutionResult.Dependencies.AddRange(resolvedDependenciesV1.EmptyIfNull());
                    // IsPartialResults is asked only after the tree has been resolved, and it
                    // picks SuccessPartialResult over Success.
                    dependencyResolutionResult.DependencyResolverStatus = _bowerService.IsPartialResults() ? DependencyResolverStatus.SuccessPartialResult : DependencyResolverStatus.Success;
                }
                catch (PackageManagerException ex)
                {
                    ex.Log(_logger);
                    // A PackageManagerException carries its own status, which is copied as is. The
                    // message is prefixed with the package manager name.
                    dependencyResolutionResult.DependencyResolverStatus = ex.Status;
                    dependencyResolutionResult.Message = $"{nameof(PackageManagerName.Bower)} package manager failed - {ex.Message}";
                }
                catch (Exception ex)
                {
                    _logger.Error($"{nameof(BowerDependencyResolver)} failed.", ex);
                    // Any other exception is reduced to a generic Failure with the exception text.
                    dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.Failure;
                    dependencyResolutionResult.Message = $"{nameof(BowerDependencyResolver)} failed - {ex.Message}";
                }

                return dependencyResolutionResult;
            }
            finally
            {
                internalScope?.Dispose();
            }
        }

        /// <summary>
        /// Takes the same inputs as ResolveDependencies in a different order. The using declaration
        /// disposes the scope when the method exits.
        /// </summary>
        public async Task<DependencyResolutionResult> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            using var internalScope = scope.StartNewScope(nameof(BowerDependencyResolver));

            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

            // Passing false builds a V2 result. Only its status is read here, and the returned
            // object comes from the resolution service.
            var preRequisitesResult = await CheckPreRequisites(baseDirectory, relativeFilePath, false);
            var dependencyResolutionService = new DependencyResolutionService();

            // A fresh service is reset and then given the file, the module type and an initial
            // Failure status. Each branch below replaces that status.
            dependencyResolutionService.ResetDependencyResolution();
            dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.JavaScript);
            dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failure);
            if (preRequisitesResult == null || preRequisitesResult.DependencyResolverStatus == DependencyResolverStatus.FailureNoPackageFile)
            {
                dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailureNoPackageFile);
                return dependencyResolutionService.EndDependencyResolution();
            }
            Ensure.That(
                $"{nameof(resolveOptions)} is not {nameof(BowerResolveOptions)}",
                resolveOptions is BowerResolveOptions);
            var options = resolveOptions as BowerResolveOptions;
            try
            {
                var directory = Path.GetDirectoryName(fullFilePath);
                var treeRows = await _bowerService.ResolveDependencyTree(directory, options?.ConfigFilePath);

                // The success status is set before the V2 tree resolver runs and returns the final
                // result. If that resolver throws, the catch blocks overwrite the status.
                dependencyResolutionService.SetDependencyResolverStatus(_bowerService.IsPartialResults() ? DependencyResolverStatus.SuccessPartialResult : DependencyResolverStatus.Success);
                return TextTreeDependencyResolverV2<BowerTextTreeRow>.ResolveTreeDependencies(treeRows, dependencyResolutionService);
            }
            catch (PackageManagerException ex)
            {
                ex.Log(_logger);
                dependencyResolutionService.SetDependencyResolverStatus(ex.Status);
                dependencyResolutionService.SetMessage($"{nameof(PackageManagerName.Bower)} package manager failed - {ex.Message}");
            }
            catch (Exception ex)
            {
                _logger.Error($"{nameof(BowerDependencyResolver)} failed.", ex);
                dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failure);
                dependencyResolutionService.SetMessage($"{nameof(BowerDependencyResolver)} failed - {ex.Message}");
            }
            return dependencyResolutionService.EndDependencyResolution();
        }

        /// <summary>
        /// The Ensure calls reject null or whitespace paths before any work starts. The v1 flag
        /// chooses the result type. The status starts as FailureNoPackageFile and becomes Success
        /// only when bower reports installed, so a missing bower is reported as
        /// FailureNoPackageFile.
        /// </summary>
        private async Task<DependencyResolutionResult> CheckPreRequisites(string baseDirectory, string relativeFilePath, bool v1 = true)
        {
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            DependencyResolutionResult dependencyResolutionResult = 
                v1 ? new DependencyResolutionResultV1(null) :
                     new DependencyResolutionResultV2(null, null); 
            dependencyResolutionResult.PackageManagerFile = relativeFilePath;
            dependencyResolutionResult.ResolvingModuleType = ResolvingModuleType.JavaScript;
            dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.FailureNoPackageFile;
            if (!await _bowerService.IsInstalled())
            {
                _logger.Error("Bower package manager is not installed");
                return dependencyResolutionResult;
            }

            dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.Success;
            return dependencyResolutionResult;
        }
    }
}
