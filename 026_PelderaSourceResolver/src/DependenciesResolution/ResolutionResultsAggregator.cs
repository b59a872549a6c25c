/*
 * Combines per-manifest resolution results into one source resolver result. The project context is
 * read once at construction. AggregateResults skips results that had nothing to do. When dev
 * dependencies are ignored it strips them, it marks dependencies as test ones based on the
 * manifest path, logs each manifest's count and keeps the last non-null container result. The
 * result is then assembled with scan metadata from the context and its root diagnostics scope. A
 * diagnostic value is recorded and a summary is logged, all inside a logging span.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using MoreLinq;

namespace Peldera.SourceResolver.DependenciesResolution
{
    public sealed class ResolutionResultsAggregator : IResolutionResultsAggregator
    {
        public ResolutionResultsAggregator(
            IProjectContextProvider projectContextProvider,
            IExtendedLogger logger) {
            _context = projectContextProvider.GetProjectContext();
            _logger = logger;
        }

        public SourceResolverResult BuildSourceResolverResult(IEnumerable<Infrastructure.ScanMetadata.FileMetadata> analyzedFiles,
            IEnumerable<PackageManagerResolutionResults> results) {
            // Runs the synchronous construction inside the logger's CaptureSpan, named after this
            // class with span type "CustomSpan".
            return _logger.CaptureSpan("ResolutionResultsAggregator",
                () => ConstructSourceResolverResult(analyzedFiles, results), "CustomSpan");
        }

        private SourceResolverResult ConstructSourceResolverResult(
            IEnumerable<Infrastructure.ScanMetadata.FileMetadata> analyzedFiles,
            IEnumerable<PackageManagerResolutionResults> results) {
            // The project path becomes the result's ScanPath, and the scan arguments drive both
            // the aggregation filters and the metadata.
            var (projectPath, scanArguments) = _context;
            var (dependencies, container) = AggregateResults(results, scanArguments);

            var res = new SourceResolverResult() {
                ScanMetadata = new Infrastructure.ScanMetadata.ScanMetadata {
                    ScanPath = projectPath,
                    ScanArguments = scanArguments,
                    ScanDiagnostics = _context.GetRootDiagnosticsScope().GetCollectedMetadata()
                },
                AnalyzedFiles = analyzedFiles.ToImmutableList(),
                DependencyResolutionResults = dependencies,
                ContainerResolutionResults = container
            };

            // Sums the per-manifest counts: two manifests with 3 and 5 dependencies give 8.
            var dependenciesCount = res.DependencyResolutionResults.Select(a => a.GetDependenciesCount()).Sum();
            var containerPackagesCount = res.ContainerResolutionResults.CountContainerPackages();
            // This records the number of dependency results, one per kept manifest, not the summed
            // count; the example above records 2.
            _context.GetRootDiagnosticsScope().AddDiagnosticNumericValue("dependenciesFound", res.DependencyResolutionResults.Count);
            _logger.Info(
                $"Scan finished. [dependencies={dependenciesCount} containerPackages={containerPackagesCount}, files analyzed={res.AnalyzedFiles.Count}]",
                new {projectPath, scanArguments, dependenciesCount, files = res.AnalyzedFiles.Count});
            return res;
        }

        /// <summary>
        /// Returns the kept dependency results and the single container result chosen from all
        /// inputs.
        /// </summary>
        private (IReadOnlyCollection<DependencyResolutionResult>, ContainerResolutionResult)
            AggregateResults(IEnumerable<PackageManagerResolutionResults> results,
                IScanArguments scanArguments) {
            var dependencies = new List<DependencyResolutionResult>();
            // Starting from an empty container result means the output always holds a non-null
            // container, even when no input supplies one.
            ContainerResolutionResult container = new ContainerResolutionResult(null, null);

            foreach (var result in results) {
                // filter manifest files that we deduced that we cannot / should not resolve
                if (result.HadNothingToDo) {
                    continue;
                }

                var depResult = result.DependencyResolutionResult;
                var containerResult = result.ContainerResolutionResult;
                if (depResult is not null) {
                    // Removal happens before test tagging and logging, so the logged counts
                    // exclude development dependencies.
                    if (scanArguments.IgnoreDevDependencies) {
                        // test if this is marked as a development dependency package (not relevant for all tech stacks)
                        depResult.RemoveAllDependencies(d => d.IsDevelopment);
                    }

                    // The match is on the lower-cased manifest path as a whole, so a path with
                    // "test" anywhere, such as a "Tests" directory, marks every dependency in that
                    // file.
                    if (depResult.PackageManagerFile.ToLower().Contains("test")) {
                        // For now, we only take in account the 'test' keyword.
                        depResult.GetDependencies().ForEach(d => d.IsTestDependency = true);
                    }

                    // Zero dependencies raises a warning only for Success or
                    // CannotResolveForSomeDependencies. Any other status, with or without
                    // dependencies, is logged at Info level.
                    if (depResult.DependencyResolverStatus is DependencyResolverStatus.Success or DependencyResolverStatus.CannotResolveForSomeDependencies
                        && depResult.GetDependenciesCount() == 0) {
                        _logger.Warning("Resolved 0 dependencies for manifest file [path=" + depResult.PackageManagerFile + "]", null, result);
                    } else {
                        _logger.Info(
                            $"Resolved {depResult.GetDependenciesCount()} dependencies for file {depResult.PackageManagerFile}. [Status={depResult.DependencyResolverStatus}]");
                    }

                    // Every non-null dependency result is kept, whatever its status or count.
                    dependencies.Add(depResult);
                }

                // When several results carry a container result, the last one in enumeration order
                // wins.
                if (containerResult is not null) {
                    container = containerResult;
                }
            }

            return (dependencies, container);
        }

        private readonly IProjectContext _context;
        private readonly IExtendedLogger _logger;
    }
}
