/*
 * Turns scanned file metadata into one resolving configuration per manifest, handing the relative
 * paths and project root to the configuration manager. Nothing is produced when local dependency
 * resolution is switched off.
 */
using System.Collections.Immutable;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.DependenciesResolution;

public sealed class ResolutionConfigurationGenerator : IResolutionConfigurationGenerator
{
    private readonly IDependencyResolutionConfigurationManager _configurationManager;
    private readonly IProjectContext _context;
    private readonly IExtendedLogger _logger;

    public ResolutionConfigurationGenerator(
        IDependencyResolutionConfigurationManager configurationManager,
        IProjectContextProvider projectContextProvider,
        IExtendedLogger logger)
    {
        // The project context is read once at construction and reused on every call.
        _context = projectContextProvider.GetProjectContext();
        _configurationManager = configurationManager;
        _logger = logger;
    }

    public async Task<IReadOnlyCollection<ManifestResolvingConfiguration>>
        GetConfigurationsForManifestFiles(IEnumerable<FileMetadata> files)
    {
        var (rootProjectPath, scanArguments) = _context;

        // With local resolution off, the manager is never called and the empty-result warning
        // below is not logged.
        if (!scanArguments.ShouldResolveDependenciesLocally)
        {
            return new List<ManifestResolvingConfiguration>();
        }

        var configuration =
            await _configurationManager.GenerateDependencyResolutionConfiguration(
                files.Select(f => f.RelativePath).ToImmutableList(), rootProjectPath);

        var manifestResolvingConfigurations = new List<ManifestResolvingConfiguration>();

        // Only configured files produce entries, so files the analyzers ignored are left out
        // entirely.
        foreach (var (manifestPath, resolveOptions) in configuration.FileResolveConfigurations)
        {
            var manifestResolvingConfiguration = new ManifestResolvingConfiguration(manifestPath, resolveOptions,
                scanArguments.ExcludePatterns?.IsMatchingAnyPattern(manifestPath) ?? false);
            manifestResolvingConfigurations.Add(manifestResolvingConfiguration);
        }

        // This also fires when every analyzer failed, since failures are only logged and yield no
        // entries.
        if (manifestResolvingConfigurations.Count == 0)
        {
            _logger.Warning("No manifest files were found to scan!");
        }

        return manifestResolvingConfigurations;
    }
}
