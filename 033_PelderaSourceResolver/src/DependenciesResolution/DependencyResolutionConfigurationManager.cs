/*
 * Works out how each manifest file should be resolved by running the chosen resolve-option
 * analyzers over the scanned file list and merging what they return into one configuration. The
 * scan arguments and the analyzer and configuration lists are read once, in the constructor, and
 * shared by every later call. Analyzers run one after another in the order they were given; for
 * any file, whatever an earlier analyzer decided stays. A separate call joins the file patterns of
 * every resolution configuration into one pattern.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using MoreLinq.Extensions;

namespace Peldera.SourceResolver.DependenciesResolution;

public sealed class DependencyResolutionConfigurationManager : IDependencyResolutionConfigurationManager
{
    private readonly IReadOnlyCollection<IResolveOptionsAnalyzer> _resolverConfigAnalyzers;
    private readonly IReadOnlyCollection<IResolutionConfiguration> _dependencyResolutionConfigurations;
    private readonly IExtendedLogger _logger;
    private readonly IScanArguments _scanArguments;

    public DependencyResolutionConfigurationManager(
        IScanArgumentsProvider scanArgumentsProvider,
        IEnumerable<IResolveOptionsAnalyzer> resolverConfigAnalyzers,
        IEnumerable<IResolutionConfiguration> dependencyResolutionConfigurations,
        IExtendedLogger logger)
    {
        // The scan arguments are fetched once here, so the quick-analysis choice stays fixed for
        // this instance's lifetime.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _logger = logger;
        // ToList enumerates the injected sequences once, so later calls reuse the same analyzer
        // instances and order.
        _resolverConfigAnalyzers = resolverConfigAnalyzers.ToList();
        _dependencyResolutionConfigurations = dependencyResolutionConfigurations.ToList();
    }

    public Task<DependencyResolutionConfiguration> GenerateDependencyResolutionConfiguration(
        IReadOnlyCollection<string> relativeFilePaths, string baseDirectory)
    {
        return GetResolvingOptions(relativeFilePaths, baseDirectory);
    }

    public ScanFilePattern GetAllResolverRequiredFilesPattern()
    {
        var resolverRequiredFiles = new ScanFilePattern();
        // Patterns are appended in list order into one combined pattern; with no configurations
        // registered the result is an empty ScanFilePattern.
        _dependencyResolutionConfigurations.ForEach(c =>
        {
            resolverRequiredFiles.AppendPatterns(c.SupportedFilePatterns);
        });
        return resolverRequiredFiles;
    }

    private async Task<DependencyResolutionConfiguration> GetResolvingOptions(
        IReadOnlyCollection<string> relativeFilePaths, string baseDirectory)
    {
        var result = new DependencyResolutionConfiguration();

        // Only analyzers whose quick flag matches the scan's UseQuickAnalysis setting run; if none
        // match, an empty configuration is returned.
        var analyzers = _resolverConfigAnalyzers.Where(x => x.IsQuickAnalyzer == _scanArguments.UseQuickAnalysis);

        foreach (var resolverConfigAnalyzer in analyzers)
        {
            try
            {
                var resolveOptions =
                    await resolverConfigAnalyzer.GenerateResolveOptions(relativeFilePaths, baseDirectory, _scanArguments);
                result = MergeDependencyResolutionConfiguration(result, resolveOptions);
            }
            catch (Exception e)
            {
                _logger.Warning($"Could not analyze resolve options with analyzer: {resolverConfigAnalyzer.GetType()}", e);
            }
        }

        return result;
    }

    /// <summary>
    /// Merges in place and returns the first argument, despite the parameter names: the second
    /// argument is the latest analyzer's output. Any file the accumulated result already configures
    /// or ignores is left as it is. E.g. result configures a.json; new output configures a.json and
    /// ignores b.json, so a.json keeps its earlier options and b.json is added to the ignore set.
    /// </summary>
    private static DependencyResolutionConfiguration MergeDependencyResolutionConfiguration(
        DependencyResolutionConfiguration resolutionConfiguration, DependencyResolutionConfiguration defaultConfiguration)
    {
        foreach (var fileResolveConfiguration in defaultConfiguration.FileResolveConfigurations.Where(fileResolveConfiguration => !resolutionConfiguration.FileResolveConfigurations.ContainsKey(fileResolveConfiguration.Key) && !resolutionConfiguration.IgnoreFiles.Contains(fileResolveConfiguration.Key)))
        {
            resolutionConfiguration.FileResolveConfigurations.Add(fileResolveConfiguration.Key, fileResolveConfiguration.Value);
        }

        // Runs after the configurations are copied, so a file that one output both configures and
        // ignores ends up configured, not ignored.
        foreach (var ignoreFile in defaultConfiguration.IgnoreFiles.Where(ignoreFile => !resolutionConfiguration.FileResolveConfigurations.ContainsKey(ignoreFile) && !resolutionConfiguration.IgnoreFiles.Contains(ignoreFile)))
        {
            resolutionConfiguration.IgnoreFiles.Add(ignoreFile);
        }

        return resolutionConfiguration;
    }
}
