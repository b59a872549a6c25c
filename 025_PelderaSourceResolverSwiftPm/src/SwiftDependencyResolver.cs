/*
 * Resolves one Swift manifest by running the SwiftPM command through ISwiftPmCommandExecutor and
 * turning its output into a result with ISwiftPmResultsBuilder. Both public entry points forward
 * to the same private method and ignore baseDirectory. Options that are not SwiftPM options, or
 * that are flagged to be ignored, end in a not-resolved result before any command runs. Exceptions
 * from the command or from result building become results: missing prerequisites give a
 * not-available result, and other errors give a failed result or, when partial results are
 * allowed, the fallback system's result.
 */
using System;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.SwiftPm.DependencyResolution;

namespace Peldera.SourceResolver.SwiftPm
{
    public sealed class SwiftDependencyResolver : IDependencyResolver
    {
        private readonly ISwiftPmCommandExecutor _commandExecutor;
        private readonly ISwiftPmResultsBuilder _resultsBuilder;
        private readonly ISwiftPmFallbackSystem _fallbackSystem;
        private readonly IScanArguments _scanArguments;
        private readonly IExtendedLogger _logger;

        public SwiftDependencyResolver(
            ISwiftPmCommandExecutor commandExecutor,
            ISwiftPmResultsBuilder resultsBuilder,
            ISwiftPmFallbackSystem fallbackSystem,
            IScanArgumentsProvider scanArgumentsProvider,
            IExtendedLogger logger)
        {
            _commandExecutor = commandExecutor;
            _resultsBuilder = resultsBuilder;
            _fallbackSystem = fallbackSystem;
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _logger = logger;
        }

        public Task<DependencyResolutionResult> ResolveDependencies(
            string baseDirectory,
            string manifestFileRelativePath,
            ResolveOptions resolveOptions,
            IScanMetadataCollectionScope scope) =>
            ResolveDependencies(scope, resolveOptions, manifestFileRelativePath);

        public Task<DependencyResolutionResult> ResolveDependenciesNewTree(
            IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string baseDirectory,
            string manifestFileRelativePath) =>
            ResolveDependencies(scope, resolveOptions, manifestFileRelativePath);

        private async Task<DependencyResolutionResult> ResolveDependencies(
            IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string manifestFileRelativePath)
        {
            // The scope is opened before the options check, so a skipped manifest still opens one.
            var swiftScope = scope.StartNewScope(nameof(SwiftDependencyResolver));
            DependencyResolutionResult dependencyResolutionResult;

            // The analyzer sets the ignore flag when the scanned file is itself the resolved file
            // beside the manifest.
            if (!(resolveOptions is SwiftPmResolveOptions swiftPmResolveOptions) ||
                swiftPmResolveOptions.ShouldBeIgnored)
            {
                return _resultsBuilder.GetShouldNotBeResolvedResult(manifestFileRelativePath);
            }

            try
            {
                var commandResult = await _commandExecutor.ExecuteDependencyResolutionCommand(
                    swiftScope,
                    manifestFileRelativePath);

                dependencyResolutionResult = _resultsBuilder.GetResolutionResults(manifestFileRelativePath,
                    commandResult.Output);
            }
            catch (PrerequisiteException exception)
            {
                // This catches the missing swift tool and missing manifest cases raised by the
                // command executor; coming before the general clause, they never reach the
                // fallback.
                _logger.Error(exception.Message, exception);
                return _resultsBuilder.GetSwiftPmNotAvailableResult(manifestFileRelativePath, exception.Message);
            }
            catch (Exception exception)
            {
                // Any other error, including a non-zero exit from the command or an error while
                // building results, fails the manifest unless ShouldResolvePartialResults is set.
                if (!_scanArguments.ShouldResolvePartialResults)
                {
                    _logger.Error(exception.Message, exception);
                    return _resultsBuilder.GetFailedResult(manifestFileRelativePath, exception.Message);
                }

                _logger.Info("SwiftDependencyResolver could not resolve in standard way, working with fallback logic");
                dependencyResolutionResult = _fallbackSystem.GetResolutionResults(
                    swiftScope, manifestFileRelativePath);
            }

            return dependencyResolutionResult;
        }
    }
}
