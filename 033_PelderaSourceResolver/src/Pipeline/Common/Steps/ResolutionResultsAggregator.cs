/*
 * Collects the per-branch resolution results for a scan and builds the final SourceResolverResult
 * sent to the output port. Each result is sorted into dependency or container results, with failed
 * branches turned into error results by HandleException, dev dependencies optionally removed and
 * files whose path contains "test" marking their dependencies as test ones. The lists are combined
 * with the scan path, arguments, diagnostics and the analyzed files stored in the context, and a
 * summary is logged.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.PackageDownloader;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Model.Status;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.Pipeline.Common.Services;
using Peldera.SourceResolver.Services;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.Pipeline.Common.Steps;

namespace Peldera.SourceResolver.Pipeline.Common.Steps
{
    /// <summary>
    /// An aggregation step: its input port delivers the whole collection of branch results in one
    /// payload.
    /// </summary>
    public sealed class ResolutionResultsAggregator<TContext> :
        IAggregationPipelineStep<OptionalValue<ResolutionResults>, TContext>
        where TContext : IProjectContext
    {
        private readonly IOutputPort<SourceResolverResult, TContext> _outputPort;
        private readonly IExtendedLogger _logger;

        public ResolutionResultsAggregator(IOutputPort<SourceResolverResult, TContext> outputPort,
            IExtendedLogger logger)
        {
            _outputPort = outputPort;
            _logger = logger;
        }

        public Task Init(IInputPort<ICollection<OptionalValue<ResolutionResults>>, TContext> inputPort)
        {
            return inputPort.SubscribeAsync(HandleInputPayload);
        }

        private Task HandleInputPayload(IContextualPayload<ICollection<OptionalValue<ResolutionResults>>, TContext> payload)
        {
            return _logger.CaptureSpan(nameof(ResolutionResultsAggregator<TContext>), () =>
            {
                return _outputPort.SendAsync(
                    payload.Process<SourceResolverResult>((results, context) => { return ConstructSourceResolverResult(results, context).AsOptional(); }));
            });
        }

        private SourceResolverResult ConstructSourceResolverResult(ICollection<OptionalValue<ResolutionResults>> results,
            TContext context)
        {
            var (scanPath, scanArguments) = context;

            var (dependencyResolutionResults, containerResolvingResults) =
                AggregateResults(results, scanArguments);

            // The analyzed files come from a context value stored under AnalyzedFilesKey by
            // another step; this class never sets it.
            var analyzedFiles = context.GetContextValue<PipelineContextValue<ICollection<FileMetadata>>>(PipelineConsts.AnalyzedFilesKey).Value;

            var sourceResolverResult = new SourceResolverResult
            {
                ScanMetadata = new ScanMetadata
                {
                    ScanPath = scanPath,
                    ScanArguments = scanArguments,
                    ScanDiagnostics = context.GetRootDiagnosticsScope().GetCollectedMetadata()
                },
                AnalyzedFiles = analyzedFiles.ToImmutableList(),
                DependencyResolutionResults = dependencyResolutionResults,
                ContainerResolutionResults = containerResolvingResults
            };

            // Total dependencies across all per-file results, e.g. files with 4 and 6 dependencies
            // give 10.
            var resolvedDependenciesCount = sourceResolverResult.DependencyResolutionResults
                .Select(d => d.GetDependenciesCount()).Sum();

            // This diagnostic records the number of per-file results, not the summed dependency
            // count used in the log below.
            context.GetRootDiagnosticsScope().AddDiagnosticNumericValue("dependenciesFound",
                    sourceResolverResult.DependencyResolutionResults.Count);

            _logger.Info($"Scan finished. [dependencies={resolvedDependenciesCount}, files analyzed={sourceResolverResult.AnalyzedFiles.Count}]",
                    new
                    {
                        LocalDirectory = scanPath,
                        ScanArguments = scanArguments,
                        ResolvedDependenciesCount = resolvedDependenciesCount,
                        AnalyzedFilesCount = sourceResolverResult.AnalyzedFiles.Count
                    });

            return sourceResolverResult;
        }

        private (IReadOnlyCollection<DependencyResolutionResult>, IReadOnlyCollection<ContainerResolutionResult>) AggregateResults(
            ICollection<OptionalValue<ResolutionResults>> results,
            IScanArguments scanArguments)
        {
            var dependencyResolutionResults = new List<DependencyResolutionResult>();
            var containerResolvingResults = new List<ContainerResolutionResult>();
            foreach (var (valueResult, exception, exists) in results)
            {
                // Entries whose exists flag is false are dropped here, even if they carry an
                // exception.
                if (exists == false)
                {
                    //No point wasting time if we didn't get a valid result
                    continue;
                }

                // Both parts are null when the entry has no value.
                var (dependencyResolutionResult, containerResolutionResult) =
                    (valueResult?.DependencyResolutionResult, valueResult?.ContainerResolutionResult);

                if (exception != null)
                {
                    if (exception.InnerException is NoManifestFilesToScanException)
                    {
                        // break ends the whole loop, not just this entry, so later results are
                        // left out while earlier ones are kept.
                        break;
                    }

                    // The failed branch becomes a synthesized result with status and message,
                    // falling back to the value's module type if present; HandleException throws
                    // when no manifest path is found, aborting the aggregation.
                    dependencyResolutionResult = HandleException(exception, (valueResult, exception, exists),
                        dependencyResolutionResult?.ResolvingModuleType);
                }

                if (dependencyResolutionResult != null)
                {
                    if (scanArguments.IgnoreDevDependencies)
                    {
                        // Removal runs before the test marking and the counts logged below, so
                        // those see only non-development dependencies.
                        dependencyResolutionResult.RemoveAllDependencies(d => d.IsDevelopment);
                    }

                    // The match is a substring of the lowercased path, so "src/Tests/pom.xml" and
                    // "contest/Podfile" both mark every dependency as a test dependency.
                    if (dependencyResolutionResult.PackageManagerFile.ToLower().Contains("test"))
                    {
                        dependencyResolutionResult.GetDependencies().ForEach(d => { d.IsTestDependency = true; });
                    }

                    if (dependencyResolutionResult.DependencyResolverStatus ==
                        DependencyResolverStatus.BaselineGenerated ||
                        dependencyResolutionResult.DependencyResolverStatus ==
                        DependencyResolverStatus.BaselineUpdated)
                    {
                        // A baseline status with zero dependencies is logged as an error, but the
                        // result is still added below.
                        if (dependencyResolutionResult.GetDependenciesCount() == 0)
                        {
                            _logger.Error("Resolving a manifest file produced 0 dependencies [path=" +
                                          dependencyResolutionResult.PackageManagerFile + "]", parameters: valueResult);
                        }
                    }

                    _logger.Info(
                        $"Resolved {dependencyResolutionResult.GetDependenciesCount()} dependencies for file {dependencyResolutionResult.PackageManagerFile}. [Status={dependencyResolutionResult.DependencyResolverStatus}]");

                    dependencyResolutionResults.Add(dependencyResolutionResult);
                }
                else
                {
                    containerResolvingResults.Add(containerResolutionResult);
                }
            }

            return (dependencyResolutionResults, containerResolvingResults);
        }

        /// <summary>
        /// Builds an error result for a failed branch, defaulting to the exception's message,
        /// FatalError and the given module type; an inner PrerequisiteException overrides all
        /// three. A result is returned only for a ScanPipelineException whose Input is
        /// IManifestFileResolveParams with a non-blank manifest path; otherwise a new
        /// ScanPipelineException wrapping the original is thrown.
        /// </summary>
        private static DependencyResolutionResult HandleException(Exception exception,
            OptionalValue<ResolutionResults> valueOrError,
            ResolvingModuleType? resolvingModuleType)
        {
            var message = exception.Message;
            var status = DependencyResolverStatus.FatalError;
            // With no module type given, the enum's zero value is used.
            var type = resolvingModuleType ?? default(ResolvingModuleType);
            if (exception.InnerException is PrerequisiteException exc)
            {
                message = exc.Message;
                status = exc.Status;
                type = exc.ResolvingModuleType;
            }

            if (exception is ScanPipelineException pipelineException && 
                pipelineException.Input is IManifestFileResolveParams manifestFileResolveParams)
            {

                // A null, empty or whitespace manifest path falls through to the throw below.
                if (!string.IsNullOrWhiteSpace(manifestFileResolveParams.ManifestFileRelativePath))
                {
                    return new DependencyResolutionResultV1
                    {
                        PackageManagerFile = manifestFileResolveParams.ManifestFileRelativePath,
                        ResolvingModuleType = type,
                        DependencyResolverStatus = status,
                        Message = message
                    };
                }
            }

            throw new ScanPipelineException("Cannot extract the required ManifestFileRelativePath argument from the specified exception", valueOrError, exception);
        }
    }
}
