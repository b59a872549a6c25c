/*
 * Prepares and runs a cloud scan on top of the shared ScanExecutor flow, supplying two steps:
 * applying custom package-manager configurations and computing delta-scan information.
 * ApplyConfigurations can first pull registry configurations from a remote client and write them
 * into the project. It then gathers every file under the configuration folders and passes that
 * same list to each configuration manager in turn. Delta times the delta-scan analyzer and stores
 * its result in the shared delta-scan context, where other components read it through the same
 * provider.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.ObjectModel;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.DeltaScan;
using Peldera.SourceResolver.Infrastructure.DeltaScanContextConfiguration;
using Peldera.SourceResolver.DependenciesResolution;
using Peldera.SourceResolver.FingerprintsParser;
using Peldera.SourceResolver.FolderAnalysis;
using Peldera.SourceResolver.Infrastructure.DeltaScan;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.SourceResolver.PredictScanTime;
using Peldera.SourceResolver.ScaResolverResults;
using System.IO.Abstractions;
using System.IO;

namespace Peldera.SourceResolver;

/// <summary>Sca resolver</summary>
[ExcludeFromCodeCoverage(Justification = "Tested in integration tests")]
public sealed class CloudScanExecutor : ScanExecutor
{
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IProjectContext _projectContext;
    private readonly IEnumerable<IConfigurationManager> _configurationManagers;
    private readonly IDeltaScanContextProvider _deltaScanResultProvider;
    private readonly IDeltaScanAnalyzer _deltaScanAnalyzer;
    private readonly IRegistriesConfiguration _registriesConfigurationClient;
    private readonly IFeatureFlagsProvider _featureFlagsProvider;

    /// <summary>
    /// Constructor
    /// </summary>
    public CloudScanExecutor(IExtendedLogger logger,
        IFileSystem fileSystem,
        IFolderAnalyzer folderAnalyzer,
        IScaResolverChecker scaResolverChecker,
        IPredictScanTimeService predictScanTimeService,
        IProjectContextProvider projectContextProvider,
        IResolutionResultsAggregator resultsAggregator,
        IExecutionTimeCollector executionTimeCollector,
        IDependencyResolvingService dependencyResolvingService,
        IResolutionConfigurationGenerator configurationGenerator,
        IDependencyResolutionConfigurationManager configurationManager,
        IFingerprintsFileParser fingerprintsFileParser,
        IDeltaScanContextProvider deltaScanResultProvider,
        IDeltaScanAnalyzer deltaScanAnalyzer,
        IEnumerable<IConfigurationManager> configurationManagers,
        IRegistriesConfiguration registriesConfigurationClient,
        IFeatureFlagsProvider featureFlagsProvider)
        : base(logger, folderAnalyzer, scaResolverChecker,
            predictScanTimeService, projectContextProvider, resultsAggregator, executionTimeCollector,
            dependencyResolvingService, configurationGenerator, configurationManager,
            fingerprintsFileParser)
    {
        _logger = logger;
        _fileSystem = fileSystem;
        _executionTimeCollector = executionTimeCollector;
        // The project context is read once, here, and reused for every later call, so all calls on
        // this instance see the same scan arguments.
        _projectContext = projectContextProvider.GetProjectContext();
        _configurationManagers = configurationManagers;
        _registriesConfigurationClient = registriesConfigurationClient;
        _featureFlagsProvider = featureFlagsProvider;
        _deltaScanResultProvider = deltaScanResultProvider;
        _deltaScanAnalyzer = deltaScanAnalyzer;
    }

    protected override async Task ApplyConfigurations(IReadOnlyCollection<ExecutionEnvironment>
        executionEnvironments, string projectPath)
    {
        // Registry configurations are written before the search below on purpose: the helper
        // writes them under ConfigurationsConstants.ConfigurationFolder, so the search then picks
        // them up like any other custom configuration file.
        if (_featureFlagsProvider.GetFeatureFlags().RegistriesConfigurationEnabled)
        {
            var helper = new RegistriesConfigurationHelper(_registriesConfigurationClient, _fileSystem,
                _projectContext, _logger);
            
            await helper.TryToUseConfigurationsFromRegistriesConfiguration(projectPath, executionEnvironments);
        }

        // Both the ".dormevia.configurations" folder and
        // ConfigurationsConstants.ConfigurationFolder are searched, and files from both go into
        // one list.
        ReadOnlyCollection<string> configurationFiles = GetConfigurationFiles(projectPath,
            [".dormevia.configurations", ConfigurationsConstants.ConfigurationFolder]);
        // With no files found, no configuration manager is called, so environments keep their
        // defaults.
        if (configurationFiles.Count == 0)
        {
            _logger.Debug("No custom configuration files found in project " + projectPath);
            return;
        }

        // Managers run one after another in enumeration order, each awaited before the next, and
        // each gets the full file list. Any choice of which files apply to a manager is left to
        // that manager.
        foreach (IConfigurationManager configurationManager in _configurationManagers)
        {
            await configurationManager.ApplyTransformations(projectPath, executionEnvironments, configurationFiles);
        }
    }

    /// <summary>
    /// Builds a flat list of every file, recursively, under each given folder relative to
    /// projectPath. Folders missing from the project add nothing. The list follows the order of
    /// configurationFolders.
    /// </summary>
    private ReadOnlyCollection<string> GetConfigurationFiles(string projectPath,
        IReadOnlyCollection<string> configurationFolders)
    {
        List<string> configurationFilesPaths = new List<string>();
        foreach (var configurationFolder in configurationFolders)
        {
            // The existence check keeps a missing folder from reaching Directory.GetFiles, so a
            // project without one of the folders still works.
            if (_fileSystem.Path.Exists(_fileSystem.Path.Combine(projectPath, configurationFolder)))
            {
                // The pattern is the folder joined with "*", searched from projectPath with
                // AllDirectories, so files in nested subfolders are included too.
                configurationFilesPaths.AddRange(_fileSystem.Directory.GetFiles(
                    projectPath, _fileSystem.Path.Combine(configurationFolder, "*"), System.IO.SearchOption.AllDirectories));
            }
        }

        return configurationFilesPaths.AsReadOnly();
    }

    /// <summary>
    /// Computes which manifests the delta scan covers, from the file metadata and resolution
    /// configurations, and publishes the result for later steps.
    /// </summary>
    protected override async Task<DeltaScanInfo> Delta(
        IReadOnlyCollection<FileMetadata> metadata,
        IReadOnlyCollection<ManifestResolvingConfiguration> dependencyResolutionConfigurations)
    {
        IScanArguments scanArguments = _projectContext.ScanArguments;
        // The analyzer call is wrapped so its duration is recorded under the metric name
        // "DeltaScanAnalyzerExecutionTime", and its result is passed through unchanged.
        DeltaScanInfo deltaScanInfo =  await _executionTimeCollector.CollectExecutionTimeAsync(() =>  _deltaScanAnalyzer.GetDeltaScanInfo(
            scanArguments, metadata, dependencyResolutionConfigurations), "DeltaScanAnalyzerExecutionTime");
        // The context is fetched, has its DeltaScanInfo replaced, and is then set back through the
        // provider, so readers of the provider get the new info.
        var deltaScanContext = _deltaScanResultProvider.GetDeltaScanContext();
        deltaScanContext.DeltaScanInfo = deltaScanInfo;
        _deltaScanResultProvider.SetDeltaScanContext(deltaScanContext);
        
        return deltaScanInfo;
    }
}
