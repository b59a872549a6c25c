/*
 * Combines the per-package-manager resolution outputs of a project scan into one result carrying
 * scan metadata, the fingerprint files and the container result. AggregateResults walks every
 * manifest result in order and applies the dev and test dependency settings from the scan
 * arguments. It also logs counts, merges results that share a manifest path through the merge
 * service and records per-manifest metrics. ConstructSourceResolverResult then wraps the merged
 * set with metadata taken from the project context. A scan where every manifest was ignored or
 * failed on an unsupported language version ends in an InvalidLanguageVersionException.
 */
using System.Collections.Immutable;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using MoreLinq;

namespace Peldera.SourceResolver.DependenciesResolution;

public sealed class ResolutionResultsAggregator : IResolutionResultsAggregator
{
    private readonly Infrastructure.ScanMetadata.IPrivateDependencyInfo? _privateDependencyInfo;
    private readonly Infrastructure.MetricsCollectors.IResultsDataCollector _resultsDataCollector;
    private readonly IResolutionResultsMergeService _mergeService;
    /// <summary>
    /// Taken once from the provider. It supplies the scan path, the scan arguments and the private
    /// dependency name, version and type that are written into the metadata.
    /// </summary>
    private readonly Infrastructure.ProjectContextConfiguration.IProjectContext _context;
    private readonly IExtendedLogger _logger;

    public ResolutionResultsAggregator(
        Infrastructure.ProjectContextConfiguration.IProjectContextProvider projectContextProvider,
        IResolutionResultsMergeService mergeService,
        Infrastructure.MetricsCollectors.IResultsDataCollector resultsDataCollector,
        IExtendedLogger logger)
    {
        _context = projectContextProvider.GetProjectContext();
        _privateDependencyInfo = _context.PrivateDependencyInfo;
        _mergeService = mergeService;
        _resultsDataCollector = resultsDataCollector;
        _logger = logger;
    }

    /// <summary>
    /// The public entry point; it only reorders the arguments for ConstructSourceResolverResult.
    /// </summary>
    public PackageManagersDomain.Models.SourceResolverResult BuildSourceResolverResult(DateTime startTime, IReadOnlyCollection<FileMetadata> analyzedFiles, ICollection<PackageManagerResolutionResults> packageManagerResolutionResults, bool deltaScan, Guid deltaScanReferenceScanId)
    {
        return ConstructSourceResolverResult(analyzedFiles, packageManagerResolutionResults, startTime, deltaScan, deltaScanReferenceScanId);
    }

    private PackageManagersDomain.Models.SourceResolverResult ConstructSourceResolverResult(IReadOnlyCollection<FileMetadata> analyzedFiles,
        ICollection<PackageManagerResolutionResults> packageManagerResolutionResults,
        DateTime startTime,
        bool deltaScan,
        Guid deltaScanReferenceScanId)
    {

        var (scanPath, scanArguments) = _context;
        // Aggregation runs first, so its counters and any language-version exception come before
        // the metadata and end time are built.
        var aggregatedDependenciesResults = AggregateResults(packageManagerResolutionResults, scanArguments);

        // EndTime is taken in UTC when the object is built. AnalyzedFiles keeps only files flagged
        // as fingerprints. The container result comes from the last package manager result that
        // has one, or is an empty one built from two nulls when none does.
        var sourceResolverResult = new PackageManagersDomain.Models.SourceResolverResult()
        {
            ScanMetadata = new Infrastructure.ScanMetadata.ScanMetadata
            {
                StartTime = startTime,
                EndTime = DateTime.UtcNow,
                ScanPath = scanPath,
                ScanArguments = scanArguments,
                PackageName = _privateDependencyInfo.PrivateDependencyName,
                PackageVersion = _privateDependencyInfo.PrivateDependencyVersion,
                PackageType = _privateDependencyInfo.PrivateDependencyType,
                DeltaScan = deltaScan,
                DeltaScanReferenceScanId = deltaScanReferenceScanId
            },
            AnalyzedFiles = analyzedFiles.Where(f => f.IsFingerprint).ToImmutableList(),
            DependencyResolutionResults = aggregatedDependenciesResults,
            // The container part of the results: a later one replaces an earlier one.
            ContainerResolutionResults = packageManagerResolutionResults.LastOrDefault(r => r.ContainerResolutionResult != null)
                ?.ContainerResolutionResult ?? new ContainerResolutionResult(null, null)
        };

        // Counted after merging, so a manifest that appeared twice contributes its merged
        // dependency list once. For example, merged results with 4 and 6 dependencies give
        // DepsFound 10.
        int? resultDepCount = sourceResolverResult.DependencyResolutionResults.Select(r => r.GetDependenciesCount()).Sum();
        _resultsDataCollector.CollectSimpleCounter("DepsFound", resultDepCount.Value);

        _logger.FinishMessage(
            "project scan",
            "ConstructSourceResolverResult",
            $"[dependencies={resultDepCount}, files analyzed={analyzedFiles.Count}]",
            new {ScanPath = scanPath, ScanArguments = scanArguments, Dependency = resultDepCount, AnalyzedFiles = sourceResolverResult.AnalyzedFiles.Count}
        );

        return sourceResolverResult;
    }

    /// <summary>
    /// Returns one result per distinct manifest path. Each input result is counted separately, so a
    /// path reported by two package managers adds 2 to ManifestFilesFound but appears once in the
    /// output.
    /// </summary>
    private IReadOnlyCollection<DependencyResolutionResult> AggregateResults(IEnumerable<PackageManagerResolutionResults> results, IScanArguments scanArguments)
    {
        var manifestFiles = new Dictionary<string, DependencyResolutionResult>();
        var totalManifestFilesCounter = 0;
        var manifestFilesIgnored = 0;
        var manifestFilesWithResults = 0;
        var manifestFilesWithLanguageVersionIssues = 0;

        foreach (var partialResult in results)
        {
            // Not interested in partial result if the package manager had nothing to do
            if (partialResult.HadNothingToDo)
            {
                continue;
            }

            foreach (var dependencyResolutionResult in partialResult.DependencyResolutionResult.EmptyIfNull())
            {
                totalManifestFilesCounter++;

                // Dev dependencies are removed in place on the incoming result before logging,
                // merging and metrics, so every later count already excludes them.
                if (scanArguments.IgnoreDevDependencies)
                {
                    dependencyResolutionResult.RemoveAllDependencies(d => d.IsDevelopment);
                }

                // A substring match anywhere in the path, ignoring case, so both
                // "Tests/app.csproj" and "src/test/pom.xml" count as test manifests.
                if (dependencyResolutionResult.PackageManagerFile.Contains("test", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (scanArguments.IgnoreTestDependencies)
                    {
                        // Removes every dependency of the test manifest. The manifest is still
                        // counted and stored, now with zero dependencies.
                        dependencyResolutionResult.RemoveAllDependencies();
                    }
                    else
                    {
                        // Set is test to true if the manifest is a test file
                        dependencyResolutionResult.GetDependencies().ForEach(d => d.IsTestDependency = true); 
                    }
                }

                // Success or None with no dependencies gets a warning because resolution reports
                // that it worked. Every other outcome is logged at info level together with its
                // status.
                if ((dependencyResolutionResult.DependencyResolverStatus == DependencyResolverStatus.Success ||
                     dependencyResolutionResult.DependencyResolverStatus == DependencyResolverStatus.None) &&
                    dependencyResolutionResult.GetDependenciesCount() == 0)
                {
                    _logger.Warning("Resolved 0 dependencies for manifest file [path=" + dependencyResolutionResult.PackageManagerFile + "]", null, partialResult);
                }
                else
                {
                    _logger.Info($"Resolved {dependencyResolutionResult.GetDependenciesCount()} dependencies for file {dependencyResolutionResult.PackageManagerFile}. " +
                        $"[Status={dependencyResolutionResult.DependencyResolverStatus}]");
                }

                // A path already seen is merged into the earlier result by the merge service,
                // which adds the new dependencies into that earlier object. The stored entry is
                // then replaced by whatever the service returns.
                if (manifestFiles.TryGetValue(dependencyResolutionResult.PackageManagerFile, out var previousResult))
                {
                    _logger.Warning("Manifest File " + dependencyResolutionResult.PackageManagerFile + " already added.");
                    manifestFiles[dependencyResolutionResult.PackageManagerFile] = _mergeService.MergeDependencyResolution(previousResult, dependencyResolutionResult);
                }
                else
                {
                    manifestFiles.Add(dependencyResolutionResult.PackageManagerFile, dependencyResolutionResult);
                }

                // Metrics are recorded for the incoming result, not the merged one, so a path seen
                // twice reports two separate sets of per-manifest counters.
                CollectMetricsForManifest(dependencyResolutionResult);

                if (dependencyResolutionResult.GetDependenciesCount() != 0)
                {
                    manifestFilesWithResults++;
                }

                if (dependencyResolutionResult.DependencyResolverStatus == DependencyResolverStatus.Ignored)
                {
                    manifestFilesIgnored++;
                }

                // Counted only for failures whose message contains this exact phrase; any other
                // wording is not recognised.
                if (dependencyResolutionResult.DependencyResolverStatus == DependencyResolverStatus.Failure && dependencyResolutionResult.Message.Contains("language version installed is not supported for project:"))
                {
                    manifestFilesWithLanguageVersionIssues++;
                }
            }
        }

        _resultsDataCollector.CollectSimpleCounter("ManifestFilesFound", totalManifestFilesCounter);
        _resultsDataCollector.CollectSimpleCounter("ManifestFilesIgnored", manifestFilesIgnored);
        _resultsDataCollector.CollectSimpleCounter("ManifestFilesWithResults", manifestFilesWithResults);
        // Without-results is derived rather than counted. For example, 10 found, 6 with results
        // and 1 ignored gives 3.
        _resultsDataCollector.CollectSimpleCounter("ManifestFilesWithoutResults", totalManifestFilesCounter - manifestFilesWithResults - manifestFilesIgnored);

        // Example: 3 manifests with 1 ignored and 2 language-version failures gives 3 == 1 + 2, so
        // the scan fails. If one of them had succeeded instead, 3 != 2 and the results are
        // returned. At least one language failure is required, so a scan where every manifest was
        // ignored still returns.
        if (manifestFilesWithLanguageVersionIssues > 0 && totalManifestFilesCounter == manifestFilesIgnored + manifestFilesWithLanguageVersionIssues)
        {
            throw new InvalidLanguageVersionException($"Failed to resolve all scanned manifest files because the required languages versions do not match the installed languages versions. Please check the languages versions configurations in your global/project settings.");
        }

        return manifestFiles.Values;
    }

    /// <summary>
    /// Each flag is counted on its own, so one dependency that is both direct and dev adds to both
    /// counters.
    /// </summary>
    private void CollectMetricsForManifest(DependencyResolutionResult dependencyResolutionResult)
    {
        var totalCount = dependencyResolutionResult.GetDependenciesCount();
        var directDependencies = 0;
        var devDependencies = 0;
        var pluginDependencies = 0;
        var testDependencies = 0;
        var privateDependencies = 0;
        dependencyResolutionResult.GetDependencies().ForEach(d =>
        {
            if (d.IsDirect)
            {
                directDependencies++;
            }

            if (d.IsDevelopment)
            {
                devDependencies++;
            }

            if (d.IsPluginDependency)
            {
                pluginDependencies++;
            }

            if (d.IsTestDependency)
            {
                testDependencies++;
            }

            if (d.PotentialPrivate)
            {
                privateDependencies++;
            }
        });

        // Everything that is not direct is counted as transitive. For example, 10 dependencies
        // with 3 direct gives 7, whatever the dev, plugin, test or private flags say.
        var transitiveDependencies = totalCount - directDependencies;
        // stats
        _resultsDataCollector.CollectResultStatusForManifestFile("ManifestFileResolverStatus", dependencyResolutionResult.PackageManagerFile, dependencyResolutionResult.DependencyResolverStatus.ToString(), dependencyResolutionResult.Message, dependencyResolutionResult.ResolvingModuleType.ToString());
        // Each counter is keyed by manifest path and resolving module type, alongside the status
        // and message recorded just above.
        _resultsDataCollector.CollectCounterForManifestFile("DepsFromManifestFile", dependencyResolutionResult.PackageManagerFile, totalCount, dependencyResolutionResult.ResolvingModuleType.ToString());
        _resultsDataCollector.CollectCounterForManifestFile("DirectDepsFromManifestFile", dependencyResolutionResult.PackageManagerFile, directDependencies, dependencyResolutionResult.ResolvingModuleType.ToString());
        _resultsDataCollector.CollectCounterForManifestFile("TransitiveDepsFromManifestFile", dependencyResolutionResult.PackageManagerFile, transitiveDependencies, dependencyResolutionResult.ResolvingModuleType.ToString());
        _resultsDataCollector.CollectCounterForManifestFile("DevDepsFromManifestFile", dependencyResolutionResult.PackageManagerFile, devDependencies, dependencyResolutionResult.ResolvingModuleType.ToString());
        _resultsDataCollector.CollectCounterForManifestFile("PluginDepsFromManifestFile", dependencyResolutionResult.PackageManagerFile, pluginDependencies, dependencyResolutionResult.ResolvingModuleType.ToString());
        _resultsDataCollector.CollectCounterForManifestFile("TestDepsFromManifestFile", dependencyResolutionResult.PackageManagerFile, testDependencies, dependencyResolutionResult.ResolvingModuleType.ToString());
        _resultsDataCollector.CollectCounterForManifestFile("PrivateDepsFromManifestFile", dependencyResolutionResult.PackageManagerFile, privateDependencies, dependencyResolutionResult.ResolvingModuleType.ToString());
    }
}
