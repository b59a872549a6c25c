/*
 * Unions the file patterns of every registered resolving configuration, and merges the output of
 * every registered options analyzer into one configuration. Analyzers run one after another in
 * registration order. Each result is merged into an accumulator that starts empty, so the earliest
 * analyzer wins when two claim the same file. An analyzer that throws is logged and skipped, and
 * whatever earlier analyzers contributed is kept.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.TopologyResolution;
using Peldera.SourceResolver.Topology.Models;

using MoreLinq.Extensions;

namespace Peldera.SourceResolver.TopologyResolution;

public sealed class TopologyResolutionConfigurationManager : ITopologyResolutionConfigurationManager
{
    private readonly IEnumerable<ITopologyResolvingConfiguration> _topologyResolutionConfigurations;
    private readonly IReadOnlyCollection<ITopologyResolveOptionsAnalyzer> _resolverConfigAnalyzers;
    private readonly IExtendedLogger _logger;

    public TopologyResolutionConfigurationManager(
        IExtendedLogger logger,
        IEnumerable<ITopologyResolvingConfiguration> topologyResolutionConfigurations,
        IEnumerable<ITopologyResolveOptionsAnalyzer> resolverConfigAnalyzers)
    {
        // Both injected sequences are materialized once, so later calls do not enumerate the
        // registrations again.
        _topologyResolutionConfigurations = topologyResolutionConfigurations.ToList();
        _resolverConfigAnalyzers = resolverConfigAnalyzers.ToList();
        _logger = logger;
    }

    public ScanFilePattern GetAllResolverRequiredFilesPattern()
    {
        var topologyRequiredFiles = new ScanFilePattern();
        // A fresh pattern object is built on each call and receives the patterns of every
        // configuration in turn.
        _topologyResolutionConfigurations.ForEach(c => topologyRequiredFiles.AppendPatterns(c.SupportedFilePatterns));
        return topologyRequiredFiles;
    }

    public async Task<ITopologyResolvingConfiguration> GenerateTopologyResolutionConfiguration(
        IReadOnlyCollection<string> relativeFilePaths,
        IScanArguments scanArguments,
        string baseDirectory)
    {
        return await GetResolvingOptions(relativeFilePaths, baseDirectory, scanArguments);
    }

    private async Task<ITopologyResolvingConfiguration> GetResolvingOptions(
        IReadOnlyCollection<string> relativeFilePaths,
        string baseDirectory,
        IScanArguments scanArguments)
    {
        // Starting from an empty configuration means the first analyzer's output goes through the
        // same merge rules as the rest instead of replacing the accumulator.
        ITopologyResolvingConfiguration result = new TopologyResolvingConfiguration();
        foreach (var resolverConfigAnalyzer in _resolverConfigAnalyzers)
        {
            // A failing analyzer does not stop the loop; its output is simply missing from the
            // merged result.
            try
            {
                var configuration = await resolverConfigAnalyzer
                    .GenerateResolveOptions(relativeFilePaths, baseDirectory, scanArguments);
                // The merge mutates and returns the accumulator itself, so this reassignment keeps
                // the same instance.
                result = MergeTopologyResolutionConfiguration(result, configuration);
            }
            catch (Exception exception)
            {
                _logger.Warning(
                    $"Could not analyze resolve options with analyzer: {resolverConfigAnalyzer.GetType()}", exception);
            }
        }

        return result;
    }

    /// <summary>
    /// Mutates and returns the first argument. An incoming file configuration is added only if that
    /// file is not already configured or ignored. For example, if the accumulator configures a.json
    /// and ignores b.json, and the incoming configuration configures a.json, b.json and c.json and
    /// ignores a.json, then only c.json is added and a.json stays configured.
    /// </summary>
    private static ITopologyResolvingConfiguration MergeTopologyResolutionConfiguration(
        ITopologyResolvingConfiguration resolvingConfiguration,
        ITopologyResolvingConfiguration defaultConfiguration)
    {
        // 添加指定的 ResolveConfiguration
        var fileResolveConfigurationsToAdd = defaultConfiguration.FileResolveConfigurations
            .Where(fileResolveConfiguration => !resolvingConfiguration.FileResolveConfigurations.ContainsKey(fileResolveConfiguration.Key))
            .Where(fileResolveConfiguration => !resolvingConfiguration.IgnoreFiles.Contains(fileResolveConfiguration.Key));

        foreach (var (file, options) in fileResolveConfigurationsToAdd)
        {
            resolvingConfiguration.FileResolveConfigurations.Add(file, options);
        }

        // 添加忽略的配置文件
        var ignoreFilesToAdd = defaultConfiguration.IgnoreFiles
            .Where(ignoreFile => !resolvingConfiguration.FileResolveConfigurations.ContainsKey(ignoreFile))
            .Where(ignoreFile => !resolvingConfiguration.IgnoreFiles.Contains(ignoreFile));
        // Ignore entries are filtered after the new configurations were added, so a file this same
        // incoming configuration both configures and ignores ends up configured, not ignored.
        resolvingConfiguration.IgnoreFiles.AddRange(ignoreFilesToAdd);

        return resolvingConfiguration;
    }
}
