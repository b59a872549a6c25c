/*
 * Runs one project scan as a pipeline and returns a single aggregated result. It first asks the
 * SCA resolver checker for a ready result and returns that early. Otherwise it logs a scan time
 * estimate, collects file metadata from the project folder, builds one resolution configuration
 * per manifest, and asks the delta hook whether resolution can be skipped. It then resolves
 * dependencies grouped by dependency type, merges fingerprints-file results into the metadata and
 * hands everything to the aggregator. The project path and scan arguments come from a project
 * context captured once at construction, and subclasses adjust the pipeline through the two
 * virtual hooks, whose defaults complete at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

using MoreLinq;

using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.FolderAnalysis;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.DeltaScan;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Npm;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.DependenciesResolution;
using Peldera.SourceResolver.FingerprintsParser;
using Peldera.SourceResolver.PredictScanTime;
using Peldera.SourceResolver.ScaResolverResults;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics;
using Peldera.Logging.Metrics.Extensions;

// ReSharper disable StringLiteralTypo
namespace Peldera.SourceResolver
{
    /// <summary>
    /// Base for concrete executors, which supply environment setup and delta detection by
    /// overriding ApplyConfigurations and Delta; the scan order itself is fixed by
    /// ScanProjectAsync.
    /// </summary>
    public abstract class ScanExecutor : IScanExecutor
    {
        private readonly IExtendedLogger _logger;
        private readonly IFolderAnalyzer _folderAnalyzer;
        private readonly IScaResolverChecker _scaResolverChecker;
        private readonly IProjectContext _projectContext;
        private readonly IResolutionResultsAggregator _resultsAggregator;
        private readonly IExecutionTimeCollector _executionTimeCollector;
        private readonly IPredictScanTimeService _predictScanTimeService;
        private readonly IFingerprintsFileParser _fingerprintsFileParser;
        private readonly IDependencyResolvingService _dependencyResolvingService;
        private readonly IResolutionConfigurationGenerator _dependencyConfigurationGenerator;
        private readonly IDependencyResolutionConfigurationManager _dependencyConfigurationManager;

        public ScanExecutor(
            IExtendedLogger logger,
            IFolderAnalyzer folderAnalyzer,
            IScaResolverChecker scaResolverChecker,
            IPredictScanTimeService predictScanTimeService,
            IProjectContextProvider projectContextProvider,
            IResolutionResultsAggregator resultsAggregator,
            IExecutionTimeCollector executionTimeCollector,
            IDependencyResolvingService dependencyResolvingService,
            IResolutionConfigurationGenerator configurationGenerator,
            IDependencyResolutionConfigurationManager configurationManager,
            IFingerprintsFileParser fingerprintsFileParser)
        {
            _logger = logger;
            _folderAnalyzer = folderAnalyzer;
            _resultsAggregator = resultsAggregator;
            _scaResolverChecker = scaResolverChecker;
            _predictScanTimeService = predictScanTimeService;
            _executionTimeCollector = executionTimeCollector;
            // The context is read once here, so a context set on the provider after this executor
            // is built is not seen by it.
            _projectContext = projectContextProvider.GetProjectContext();
            _fingerprintsFileParser = fingerprintsFileParser;
            _dependencyConfigurationGenerator = configurationGenerator;
            _dependencyConfigurationManager = configurationManager;
            _dependencyResolvingService = dependencyResolvingService;
        }

        /// <summary>
        /// Runs the manifest analyzers (resolvers) to infer the package dependencies.
        /// </summary>
        /// <returns>The manifest files information.</returns>
        public async Task<SourceResolverResult> ScanProjectAsync(
            IReadOnlyCollection<ExecutionEnvironment> executionEnvironments)
        {
            var startTime = DateTime.UtcNow;
            // Deconstructs the context into the folder to scan and the scan arguments used by
            // every later step.
            var (projectPath, scanArguments) = _projectContext;
            _logger.StartMessage("project folder scan", "ScanProjectAsync", null, new { projectPath });

            // A non-null result ends the scan right here: no folder analysis, resolution or
            // fingerprint merge runs, and only the deprecated-configuration metric is written.
            var result = await _scaResolverChecker.CheckIfItComesFromScaResolver(projectPath);
            if (result != null)
            {
                // Writes 1.0 or 0.0 depending on whether the deprecated configuration ini is in
                // use, tagged with project, scan and tenant identifiers.
                _logger.WriteMetric(
                    new ExtendedMetric("UsingDeprecatedConfiguration")
                    {
                        Value = scanArguments.UsingDeprecatedConfigurationIni ? 1.0 : 0.0,
                        Type = MetricType.Histogram,
                        Dimensions = new Dictionary<string, string>
                        {
                            ["ProjectId"] = scanArguments.ProjectId.ToString(),
                            ["ScanId"] = scanArguments.ScanId.ToString(),
                            ["TenantId"] = scanArguments.TenantId,
                            ["UsingDeprecatedConfigurationIni"] = scanArguments.UsingDeprecatedConfigurationIni.ToString()
                        }
                    });
                return result;
            }

            // Tracks whether the early estimate succeeded, so that a second estimate based on
            // manifests is only tried when the first one did not.
            var scanTimeHasBeenPredicted = false;

            // The predictor is optional; when it is null, no estimate is logged at either point.
            if (_predictScanTimeService != null)
            {
                scanTimeHasBeenPredicted = await _predictScanTimeService.LogEstimatedScanTime();
            }

            // Folder analysis is timed under the "FolderAnalyzer" label, and its metadata feeds
            // configuration generation, the delta check and the fingerprint merge.
            var metadata = await _executionTimeCollector.CollectExecutionTimeAsync(
                () => DependencyResolutionFolderAnalyzerStep(scanArguments), "FolderAnalyzer");

            // This mutates the shared exclude pattern list in the scan arguments, so any later
            // reader sees the defaults appended. It is skipped when ExcludePatterns is null,
            // which the folder analyzer step also tolerates.
            scanArguments.ExcludePatterns?.Patterns.AddRange(
                DefaultExcludePatterns.GetAdditionalScanExcludePattern(scanArguments).Patterns);

            // The hook runs after the default excludes are appended and before manifest
            // configurations are generated, so overrides see the final exclude list.
            await ApplyConfigurations(executionEnvironments, projectPath);

            var dependencyResolutionConfigurations = await _executionTimeCollector
                .CollectExecutionTimeAsync(
                    () => _dependencyConfigurationGenerator.GetConfigurationsForManifestFiles(metadata),
                    "DependencyResolveOptionsAnalyzer");

            // Delta receives all configurations, including those for additional files, as a
            // materialized list.
            var deltaScanInfo = await Delta(metadata, dependencyResolutionConfigurations.ToList());

            // Additional files are kept out of the estimate and the resolution; this Where is lazy
            // and is enumerated by each of those consumers separately.
            var scanManifests = dependencyResolutionConfigurations.Where(d => !d.ResolveOptions.IsAdditionalFile);

            if (_predictScanTimeService != null && !scanTimeHasBeenPredicted)
            {
                await _predictScanTimeService.LogEstimatedScanTime(scanManifests);
            }

            // Stays empty when the delta check reports a delta scan, so the aggregator then
            // receives no package manager results.
            var packageManagerResolutionResults = new List<PackageManagerResolutionResults>();
            if (!deltaScanInfo.DeltaScanInfoDetails.DeltaScan)
            {
                packageManagerResolutionResults = await _executionTimeCollector
                    .CollectExecutionTimeAsync(
                        () => ResolveProjectDependencies(scanManifests), "DependencyResolver");
            }
            else
            {
                _logger.Info("Skipped dependency resolution due to unchanged declared dependencies");
            }

            // Runs whether or not resolution was skipped, and replaces the metadata with the
            // merged collection.
            metadata = await _fingerprintsFileParser.AppendResultsFromFingerprintsFile(metadata, projectPath);

            return _resultsAggregator.BuildSourceResolverResult(
                startTime,
                metadata,
                packageManagerResolutionResults,
                deltaScanInfo.DeltaScanInfoDetails.DeltaScan,
                deltaScanInfo.DeltaScanInfoDetails.ReferenceScanId);
        }

        /// <summary>
        /// Extension point for preparing execution environments for the project; the default does
        /// nothing.
        /// </summary>
        protected virtual Task ApplyConfigurations(
            IReadOnlyCollection<ExecutionEnvironment> executionEnvironments,
            string projectPath)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Extension point deciding whether this is a delta scan and which reference scan it uses;
        /// the default returns a fresh DeltaScanInfo without inspecting its arguments.
        /// </summary>
        protected virtual Task<DeltaScanInfo> Delta(
            IReadOnlyCollection<FileMetadata> metadata,
            IReadOnlyCollection<ManifestResolvingConfiguration> dependencyResolutionConfigurations)
        {
            return Task.FromResult(new DeltaScanInfo());
        }

        
        /// <summary>
        /// The dependency resolution folder analyzer step method
        /// </summary>
        /// <param name="scanArguments">The scan configuration</param>
        /// <returns>The task with result of folder analyzer step</returns>        
        private async Task<IReadOnlyCollection<FileMetadata>> DependencyResolutionFolderAnalyzerStep(
            IScanArguments scanArguments)
        {
            // Only files matching some resolver's required pattern are collected.
            var requiredPatterns = _dependencyConfigurationManager.GetAllResolverRequiredFilesPattern();
            // Default and user excludes are passed separately; a null user pattern becomes an
            // empty ScanFilePattern. At this point the user list does not yet contain the
            // defaults, which are appended only after this step.
            var scanParams = new FolderAnalyzerParameters
            {
                ExcludePattern = DefaultExcludePatterns.GetAdditionalScanExcludePattern(scanArguments),
                UserExcludePattern = scanArguments.ExcludePatterns ?? new ScanFilePattern(),
                IncludePattern = requiredPatterns
            };

            return await _folderAnalyzer.CollectFileMetadata(scanParams);
        }

        /// <summary>
        /// Resolve the project dependencies by package manager
        /// </summary>
        /// <param name="dependencyResolutionConfigurations">The project resolve configurations</param>
        /// <returns>The list of manifests and metadata</returns>
        private async Task<List<PackageManagerResolutionResults>> ResolveProjectDependencies(
            IEnumerable<ManifestResolvingConfiguration> dependencyResolutionConfigurations)
        {
            // One group per dependency type, for example npm manifests in one group and every
            // other type in groups of their own.
            var configurationsGroupByDependencyType =
                dependencyResolutionConfigurations.GroupBy(p => p.ResolveOptions.DependencyType);

            // ToList starts every group's task right away, so the groups run concurrently while
            // the manifests inside a group run one after another.
            var packageManagerActions = configurationsGroupByDependencyType.Select(ExecuteDependencyResolutionByPackageManager).ToList();
            await Task.WhenAll(packageManagerActions);

            // Results are flattened in group order and, within a group, in resolution order.
            var packageManagersResults = GetTaskPackageManagerResolutionResults(packageManagerActions);
            
            _logger.FinishMessage("package managers scan", "ResolveProjectDependencies");

            return packageManagersResults;
        }

        private async Task<List<PackageManagerResolutionResults>> ExecuteDependencyResolutionByPackageManager(
            IGrouping<DependencyType, ManifestResolvingConfiguration> configurations)
        {
            var packageManagersResults = new List<PackageManagerResolutionResults>();
            var manifestConfigurations = configurations.ToArray();

            // Only npm groups are reordered; other groups keep the order in which their
            // configurations arrived.
            if (configurations.Key == DependencyType.Npm)
            {
                manifestConfigurations = OrderNpmConfigurations(configurations);
            }

            foreach (var manifestConfiguration in manifestConfigurations)
            {
                // Each manifest is timed on its own, tagged with its relative path and its
                // resolving module type.
                var packageManagerResolutionResult = await _executionTimeCollector.CollectExecutionTimeForManifestFileAsync(
                    () => TryToResolveDependencies(manifestConfiguration),
                    "DependencyResolver",
                    manifestConfiguration.ManifestFileRelativePath,
                    ResolvingModuleTypeConverter.DependencyTypeToResolvingModuleType(manifestConfiguration.ResolveOptions.DependencyType).ToString());


                packageManagersResults.Add(packageManagerResolutionResult);
            }

            return packageManagersResults;
        }

        private async Task<PackageManagerResolutionResults> TryToResolveDependencies(
            ManifestResolvingConfiguration manifestConfiguration)
        {
            PackageManagerResolutionResults packageManagerResolutionResult;

            // A failing manifest does not abort the others in its group: its exception is logged
            // and replaced by a single Failed entry.
            try
            {
                packageManagerResolutionResult =
                    await _dependencyResolvingService.ResolveDependenciesConfig(manifestConfiguration);
            }
            catch (Exception ex)
            {
                _logger.FailMessage(manifestFile: "manifest file: " + manifestConfiguration.ManifestFileRelativePath,  exception: ex);
                // The failed entry carries a module type of Unknown, and the second constructor
                // argument is false.
                packageManagerResolutionResult = new PackageManagerResolutionResults(
                    GetFailedDependencyResolutionResult(manifestConfiguration).ToArray(), false);
            }

            return packageManagerResolutionResult;
        }

        private static List<PackageManagerResolutionResults> GetTaskPackageManagerResolutionResults(
            List<Task<List<PackageManagerResolutionResults>>> actions)
        {
            var packageManagersResults = new List<PackageManagerResolutionResults>();
            foreach (var action in actions)
            {
                // Reading Result does not block here, since the caller has already awaited WhenAll
                // on these tasks.
                packageManagersResults.AddRange(action.Result);
            }

            return packageManagersResults;
        }

        private static ManifestResolvingConfiguration[] OrderNpmConfigurations(
            IEnumerable<ManifestResolvingConfiguration> configurations)
        {
            // Npm manifests that allow installing dependencies come first (1), then npm manifests
            // that forbid it (2), then any other options (3). OrderBy is stable, so for [A
            // forbids, B allows, C allows] the order becomes B, C, A.
            return configurations.OrderBy(c => c.ResolveOptions switch
            {
                NpmResolveOptions { InstallDependenciesAllowed: false } => 2,
                NpmResolveOptions => 1,
                _ => 3
            }).ToArray();

        }

        /// <summary>
        /// Stands in for a manifest whose resolution threw, recording only its path and a Failed
        /// status.
        /// </summary>
        private static DependencyResolutionResult GetFailedDependencyResolutionResult(IManifestFileResolveParams manifestConfiguration)
        {
            return new DependencyResolutionResult(null)
            {
                PackageManagerFile = manifestConfiguration.ManifestFileRelativePath,
                DependencyResolverStatus = DependencyResolverStatus.Failed,
                ResolvingModuleType = ResolvingModuleType.Unknown
            };
        }
    }
}
