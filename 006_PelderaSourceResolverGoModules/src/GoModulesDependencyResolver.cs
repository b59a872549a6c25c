/*
 * Resolves Go module dependencies for one manifest by asking the graph generator service for a
 * dependency graph, parsing it into the shared dependency resolution service and closing that
 * service into a result. Every path that fills the service follows the same order: reset it, set
 * the manifest file and module type, set a status and message, then end it as a new-tree or
 * old-tree result depending on ShouldUseNewTreeStructure. A prerequisite failure yields an
 * Unavailable result, and any other generation failure yields Failed unless partial results are
 * allowed, in which case the fallback generator is tried. Parsing errors still produce a result,
 * marked Failed with the exception message.
 */
using System;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.GoModules.GraphGenerator;
using Peldera.SourceResolver.GoModules.GraphParser;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.GoModules
{
    public sealed class GoModulesDependencyResolver : IDependencyResolver
    {
        /// <summary>
        /// Accumulates the state of one resolution between reset and end; every result path below
        /// calls ResetDependencyResolution on it before filling it in.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IGraphGeneratorService _graphGeneratorService;
        private readonly IGraphParserService _parserService;
        private readonly IScanArguments _scanArguments;
        private readonly IExtendedLogger _logger;

        public GoModulesDependencyResolver(
            IDependencyResolutionService dependencyResolutionService,
            IGraphGeneratorService graphGeneratorService,
            IScanArgumentsProvider scanArgumentsProvider,
            IGraphParserService parserService,
            IExtendedLogger logger)
        {
            _dependencyResolutionService = dependencyResolutionService;
            // Scan arguments are read once here, so ShouldUseNewTreeStructure and
            // ShouldResolvePartialResults stay fixed for the life of this instance.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _graphGeneratorService = graphGeneratorService;
            _parserService = parserService;
            _logger = logger;
        }

        /// <summary>
        /// Both public entry points delegate to the same method with reordered arguments; the tree
        /// shape of the result comes from the scan arguments, not from which entry point was
        /// called.
        /// </summary>
        public Task<DependencyResolutionResult> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
            => BuildResolutionResult(scope, resolveOptions, baseDirectory, relativeFilePath);

        public Task<DependencyResolutionResult> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
            => BuildResolutionResult(scope, resolveOptions, baseDirectory, relativeFilePath);

        private async Task<DependencyResolutionResult> BuildResolutionResult(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            _logger.Info("Started GoModules ResolveDependencies");

            // A null or foreign options object fails the type pattern, so DependencyType is only
            // read on a GoModulesResolveOptions. This early exit leaves the resolution service
            // untouched and returns an empty result of the version the scan arguments select.
            if (resolveOptions is not GoModulesResolveOptions goResolveOptions || resolveOptions.DependencyType != DependencyType.GoModules)
            {
                _logger.Error("This project should not be resolved by GoModules");
                return _scanArguments.ShouldUseNewTreeStructure ? new DependencyResolutionResultV2(null, null) : new DependencyResolutionResultV1(null);
            }

            // The options analyzer sets this flag for go.sum entries; the result reports
            // ResolvedWithNoDependencies without running the generator.
            if (goResolveOptions.FileShouldNotBeResolved)
            {
                return GetShouldNotBeResolvedResult(relativeFilePath);
            }
            
            GraphGenerator.GraphGenerationResult graphGenerationResult;
            try
            {
                graphGenerationResult = await _graphGeneratorService.GenerateDependenciesGraph(scope, baseDirectory, relativeFilePath, goResolveOptions);
            }
            catch (PrerequisiteException prerequisiteException)
            {
                _logger.Error(prerequisiteException.Message, prerequisiteException);
                return GetNotAvailableResult(relativeFilePath, prerequisiteException.Message);
            }
            catch (Exception exception)
            {
                // Without partial results, any other exception ends as Failed with its message;
                // with them, the fallback generator gets one try, and TryFallBackSystem turns its
                // own failure into an exit code 1 result instead of throwing.
                if (!_scanArguments.ShouldResolvePartialResults)
                {
                    _logger.Error(exception.Message, exception);
                    return GetFailedResult(relativeFilePath, exception.Message);
                }
                graphGenerationResult = await TryFallBackSystem(scope, baseDirectory, relativeFilePath);
            }

            // Any exit code other than 0, from the standard or the fallback run, becomes a Failed
            // result carrying the generator's error message.
            if (graphGenerationResult is not { ExitCode: 0 })
            {
                return GetFailedResult(relativeFilePath, graphGenerationResult.ErrorMessage);
            }
            // Parsing fills the service and sets its status; parse errors are absorbed there, so
            // the End call below still runs and returns a Failed result rather than throwing.
            PopulateDependencyResolutionService(relativeFilePath, graphGenerationResult);

            return _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution()
                : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        /// <summary>
        /// Runs the fallback generator and converts any exception into a GraphGenerationResult with
        /// ExitCode 1 and the exception message, so the caller handles both kinds of failure
        /// through the exit code check.
        /// </summary>
        private async Task<GraphGenerationResult> TryFallBackSystem(IScanMetadataCollectionScope scope, string baseDirectory, string relativeFilePath)
        {
            try
            {
                _logger.Info("GoModules could not resolve in standard way, working with fallback logic");

                return await _graphGeneratorService.GenerateDependenciesGraphFallback(scope, baseDirectory, relativeFilePath);
            }
            catch (Exception exception)
            {
                _logger.Error(exception.Message, exception);
                return new GraphGenerationResult
                {
                    ErrorMessage = exception.Message, ExitCode = 1
                };
            }
        }

        /// <summary>
        /// Reset and default values come before parsing because the parser adds dependencies
        /// straight into the service. On success the status records whether the graph came from the
        /// fallback run; on a parse exception the status is Failed and the message is the exception
        /// text.
        /// </summary>
        private void PopulateDependencyResolutionService(string relativeFilePath, GraphGenerationResult graphGenerationResult)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            SetDefaultResolutionValues(relativeFilePath);
            try
            {
                _parserService.ParseGraph(_dependencyResolutionService, graphGenerationResult.Output);
                _dependencyResolutionService
                    .SetDependencyResolverStatus(
                        graphGenerationResult.IsFallback
                            ? DependencyResolverStatus.ResolvedWithFallBackSystem
                            : DependencyResolverStatus.SuccessfullyResolved);
            }
            catch (Exception exception)
            {
                _logger.Error(exception.Message, exception);
                _dependencyResolutionService.SetMessage(exception.Message);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            }
        }

        /// <summary>
        /// Builds the result for a manifest that must not be resolved: the same reset and defaults
        /// as the other paths, status ResolvedWithNoDependencies and no message.
        /// </summary>
        private DependencyResolutionResult GetShouldNotBeResolvedResult(string manifestFileRelativePath)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            SetDefaultResolutionValues(manifestFileRelativePath);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ResolvedWithNoDependencies);
            
            return _scanArguments.ShouldUseNewTreeStructure ? 
                _dependencyResolutionService.EndDependencyResolution() : 
                _dependencyResolutionService.EndDependencyResolutionOldTree();
        }
        
        /// <summary>
        /// Follows the same sequence as the failed result but sets status Unavailable; it is
        /// reached only from a PrerequisiteException.
        /// </summary>
        private DependencyResolutionResult GetNotAvailableResult(string manifestFileRelativePath, string errorMessage)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            SetDefaultResolutionValues(manifestFileRelativePath);
            _dependencyResolutionService.SetMessage(errorMessage); 
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Unavailable);
            
            return _scanArguments.ShouldUseNewTreeStructure ? 
                _dependencyResolutionService.EndDependencyResolution() : 
                _dependencyResolutionService.EndDependencyResolutionOldTree();
        }
        
        /// <summary>
        /// Shared by the exception path and the non-zero exit code path; it records the error
        /// message and status Failed.
        /// </summary>
        private DependencyResolutionResult GetFailedResult(string manifestFileRelativePath, string errorMessage)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            SetDefaultResolutionValues(manifestFileRelativePath);
            _dependencyResolutionService.SetMessage(errorMessage); 
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            
            return _scanArguments.ShouldUseNewTreeStructure ? 
                _dependencyResolutionService.EndDependencyResolution() : 
                _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        /// <summary>
        /// Every result path sets these two values right after reset, so each result names its
        /// manifest file and the GoModules module type.
        /// </summary>
        private void SetDefaultResolutionValues(string relativeFilePath)
        {
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.GoModules);
        }
    }
}
