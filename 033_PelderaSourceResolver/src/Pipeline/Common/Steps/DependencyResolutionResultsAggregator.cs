/*
 * Turns the per-manifest outcomes of one scan into a single SourceResolverResult and sends it to
 * the output port. Init subscribes the step, so each incoming payload of optional results passes
 * through HandleInputPayload and ConstructSourceResolverResult, which adds scan metadata, the
 * analyzed files taken from the context and the root diagnostics. Failures that name a manifest
 * path become ResolveFailed entries, a "no manifest files" failure stops aggregation, and any
 * other failure is rethrown wrapped together with the whole input collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.Pipeline.Local;
using Peldera.SourceResolver.Pipeline.Local.Diagnostics;
using Peldera.SourceResolver.Services;

namespace Peldera.SourceResolver.Pipeline.Common.Steps
{
    public sealed class DependencyResolutionResultsAggregator<TContext> : IAggregationPipelineStep<OptionalValue<DependencyResolutionResult>, TContext> where TContext : IProjectContext
    {
        private readonly IOutputPort<SourceResolverResult, TContext> _outputPort;
        private readonly IExtendedLogger _logger;

        public DependencyResolutionResultsAggregator(
            IOutputPort<SourceResolverResult, TContext> outputPort, IExtendedLogger logger)
        {
            _outputPort = outputPort;
            _logger = logger;
        }

        /// <summary>
        /// Nothing reaches this step until Init runs; the task it returns is the subscription task
        /// from the input port.
        /// </summary>
        public Task Init(IInputPort<ICollection<OptionalValue<DependencyResolutionResult>>, TContext> inputPort)
        {
            return inputPort
                .SubscribeAsync(HandleInputPayload);
        }

        private Task HandleInputPayload(
            IContextualPayload<ICollection<OptionalValue<DependencyResolutionResult>>, TContext> payload)
        {
            // Each payload is mapped to one aggregated result, wrapped as an optional, and
            // forwarded to the output port.
            return _outputPort.SendAsync(payload
                .Process(new ContextualPayloadProcessor
                        <ICollection<OptionalValue<DependencyResolutionResult>>, TContext, SourceResolverResult
                        >((results, context) =>
                        {
                            return OptionalValue.AsOptional(ConstructSourceResolverResult(results, context));
                        })));
        }

        private SourceResolverResult ConstructSourceResolverResult(
            ICollection<OptionalValue<DependencyResolutionResult>> results, TContext context)
        {
            // Relies on TContext deconstructing into the scan path and the scan arguments.
            var (scanPath, scanArguments) = context;

            var dependencyResolutionResults = AggregateResults(results);

            // The files list is read from the context under AnalyzedFilesKey rather than from the
            // incoming results, then copied into an immutable list for the result.
            var analyzedFiles = context
                .GetContextValue<PipelineContextValue<ICollection<FileMetadata>>>(PipelineConsts.AnalyzedFilesKey)
                .Value;

            var scanResult = new SourceResolverResult
            {
                ScanMetadata = new ScanMetadata
                {
                    ScanPath = scanPath,
                    ScanArguments = scanArguments,
                    ScanDiagnostics = context.GetRootDiagnosticsScope().GetCollectedMetadata()
                },
                AnalyzedFiles = analyzedFiles.ToImmutableList(),

                DependencyResolutionResults = dependencyResolutionResults
            };

            // Sums the dependency counts of all kept results; for example, results with 3 and 5
            // dependencies give 8.
            var dependenciesFound = scanResult.DependencyResolutionResults.Select(f => f.Dependencies.Count).Sum();
            // The diagnostic named dependenciesFound receives the number of resolution results (2
            // in the example above), while the log message below reports the summed count.
            context.GetRootDiagnosticsScope()
                .AddDiagnosticNumericValue("dependenciesFound",
                    scanResult.DependencyResolutionResults.Count);

            _logger.Info($"Scan finished. [dependencies={dependenciesFound}, " +
                         $"files analyzed={scanResult.AnalyzedFiles.Count}]",
                new
                {
                    scanPath, scanArguments,
                    dependenciesFound,
                    scannedFiles = scanResult.AnalyzedFiles.Count
                });

            return scanResult;
        }

        /// <summary>
        /// Keeps input order and yields one entry per non-empty input (empty optionals are
        /// skipped) until the first "no manifest files" failure.
        /// </summary>
        private IReadOnlyCollection<DependencyResolutionResult> AggregateResults(
            ICollection<OptionalValue<DependencyResolutionResult>> results)
        {
            var dependencyResolutionResults = new List<DependencyResolutionResult>();

            // Each optional deconstructs into its value, its exception and a third element that is
            // not used here.
            foreach (var (dependencyResolutionResult, exception, _) in results)
            {
                var dependencyResult = dependencyResolutionResult;

                if (exception is not null)
                {
                    // no manifest files to scan - yield empty result
                    if (exception.InnerException is NoManifestFilesToScanException)
                    {
                        // Leaves the loop, so entries already added are kept and any later ones
                        // are dropped; for inputs [success, no-manifest failure, success] the
                        // output holds one entry.
                        break;
                    }

                    // A failure can only be turned into a result if it is a ScanPipelineException
                    // whose Input carries a non-blank manifest path; otherwise aggregation of the
                    // whole batch fails.
                    if (exception is not ScanPipelineException scanPipelineException
                        || scanPipelineException.Input is not IManifestFileResolveParams manifestFileResolveParams
                        || string.IsNullOrWhiteSpace(manifestFileResolveParams.ManifestFileRelativePath))
                    {
                        throw new ScanPipelineException("Cannot extract the required ManifestFileRelativePath " +
                                                        "argument from the specified exception",
                            results, exception);
                    }

                    dependencyResult = new DependencyResolutionResult(null)
                    {
                        DependencyResolverStatus = DependencyResolverStatus.ResolveFailed,
                        PackageManagerFile = manifestFileResolveParams.ManifestFileRelativePath
                    };
                }

                // An empty optional carries no result to aggregate.
                if (dependencyResult is null)
                {
                    continue;
                }

                // A successful or partly successful resolve with no dependencies is logged as an
                // error, but the entry is still added to the output.
                if (dependencyResult.DependencyResolverStatus == DependencyResolverStatus.Success
                    || dependencyResult.DependencyResolverStatus == DependencyResolverStatus.PartialSuccess)
                {
                    if (dependencyResult.Dependencies.Count == 0)
                    {
                        _logger.Error($"Resolving a manifest file produced 0 dependencies [path={dependencyResult.PackageManagerFile}]",
                            null, dependencyResult);
                    }
                }

                _logger.Info($"Resolved {dependencyResult.Dependencies.Count} dependencies for file " +
                             $"{dependencyResult.PackageManagerFile}. [Status={dependencyResult.DependencyResolverStatus}]");

                dependencyResolutionResults.Add(dependencyResult);
            }

            return dependencyResolutionResults;
        }
    }
}
