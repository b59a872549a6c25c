/*
 * Resolves the topology for one resolve parameter set. It looks up a resolver registered in
 * Autofac under the name given in the options and runs it against the project path. The argument
 * and directory checks sit outside the try block, so anything they raise reaches the caller. Any
 * failure after that, including a missing named registration, is logged and turned into an empty
 * TopologyResult.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.TopologyResolution;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using System.IO.Abstractions;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;

namespace Peldera.SourceResolver.TopologyResolution;

public sealed class TopologyResolvingService : ITopologyResolvingService
{
    private readonly IExtendedLogger _logger;
    private readonly IProjectContext _context;
    private readonly IComponentContext _componentContext;
    private readonly IFileSystem _fileSystem;

    public TopologyResolvingService(
        IExtendedLogger logger,
        IProjectContextProvider projectContextProvider,
        IComponentContext componentContext,
        IFileSystem fileSystem)
    {
        _logger = logger;
        // The context is fetched once at construction and reused for every resolution.
        _context = projectContextProvider.GetProjectContext();
        _componentContext = componentContext;
        _fileSystem = fileSystem;
    }

    public Task<TopologyResult> ResolveTopologyConfig(ITopologyResolveParams config)
    {
        return TryResolvingTopologyForSingleConfig(config);
    }

    private async Task<TopologyResult> TryResolvingTopologyForSingleConfig(ITopologyResolveParams config)
    {
        // ProjectPath, read through the IScanContext view of the stored context, becomes the base
        // directory handed to the resolver.
        return await ResolveTopologyForFile(config, ((IScanContext)_context).ProjectPath);
    }

    private async Task<TopologyResult> ResolveTopologyForFile(
        ITopologyResolveParams config,
        string baseDirectory)
    {
        Ensure.NotNull(nameof(config), config);
        Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
        Ensure.That("DirectoryExists", _fileSystem.Directory.Exists(baseDirectory));

        try
        {
            var topologyResolver = GetMatchingTopologyResolver(config);
            var topologyNodeBases = await topologyResolver.ResolveTopology(config.ResolveOptions, baseDirectory);
            return topologyNodeBases;
        }
        catch (Exception exception)
        {
            _logger.Error("ResolveTopologyForFile Failed for resolve topology on " + config.TopologyFileRelativePath,
                exception);
            // Returning an empty result instead of rethrowing keeps one failing file from aborting
            // the caller; only the error log tells the two apart.
            return new TopologyResult();
        }
    }

    private ITopologyResolver GetMatchingTopologyResolver(
        ITopologyResolveParams config)
    {
        // The TopologyResolver string in the options is used as the Autofac registration name.
        // Autofac throws when nothing is registered under it, and the caller's catch logs that.
        return _componentContext.ResolveNamed<ITopologyResolver>(config.ResolveOptions.TopologyResolver);
    }
}
