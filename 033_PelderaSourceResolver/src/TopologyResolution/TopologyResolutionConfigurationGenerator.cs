/*
 * Turns scanned file metadata into one topology resolve parameter object for each file the
 * configuration manager chose to resolve. The project directory and scan arguments come from the
 * project context captured at construction. The files' relative paths go to the manager, and each
 * file-and-options pair it returns is wrapped. An empty outcome is logged as a warning but still
 * returned.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.TopologyResolution;
using System.Collections.Immutable;

namespace Peldera.SourceResolver.TopologyResolution;

public sealed class TopologyResolutionConfigurationGenerator : ITopologyResolutionConfigurationGenerator
{
    private readonly IProjectContext _context;
    private readonly ITopologyResolutionConfigurationManager _configurationManager;
    private readonly IExtendedLogger _logger;

    public TopologyResolutionConfigurationGenerator(
        ITopologyResolutionConfigurationManager configurationManager,
        IProjectContextProvider projectContextProvider,
        IExtendedLogger logger)
    {
        // The provider is asked only once; every later call uses this stored context.
        _context = projectContextProvider.GetProjectContext();
        _configurationManager = configurationManager;
        _logger = logger;
    }

    public Task<IEnumerable<TopologyResolveParams>> GetConfigurationsForTopology(IEnumerable<FileMetadata> files)
    {
        return ConstructConfigurationsForTopology(files);
    }

    private async Task<IEnumerable<TopologyResolveParams>> ConstructConfigurationsForTopology(IEnumerable<FileMetadata> files)
    {
        // The deconstruction order, project directory first and scan arguments second, must match
        // how IProjectContext deconstructs. The manager takes them in a different parameter order.
        var (projectDirectory, scanArguments) = _context;

        var resolveConfiguration = await _configurationManager.GenerateTopologyResolutionConfiguration(
            files.Select(m => m.RelativePath).ToImmutableList(),
            scanArguments,
            projectDirectory);

        var configurations = new List<TopologyResolveParams>();
        // Only FileResolveConfigurations entries become parameters; files listed in IgnoreFiles
        // produce nothing here.
        foreach (var (file, options) in resolveConfiguration.FileResolveConfigurations)
        {
            var resolveConfig = new TopologyResolveParams(file, options);
            configurations.Add(resolveConfig);
        }

        // An empty list is not an error: callers get zero configurations and only the warning
        // records it.
        if (configurations.Count == 0)
        {
            _logger.Warning("No project files were found to scan topology!");
        }

        return configurations;
    }
}
