/*
 * Resolves one manifest through the resolver that is registered in the Autofac scope under
 * ResolveOptions.DependencyResolver. Excluded manifests return a UserExcluded result at once.
 * Otherwise a named IDependencyResolver is tried first, then a named IContainerResolver, and when
 * neither is registered the call throws. The project path and the scan arguments come from the
 * project context, which is read once at construction.
 */
using Autofac;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.DependenciesResolution;

/// <summary>
/// Hands a manifest to the resolver that its package-manager module registered under the name in
/// ResolveOptions.DependencyResolver: an IDependencyResolver, or an IContainerResolver for
/// containers. A manifest that the user's exclude patterns match is not resolved.
/// </summary>
public sealed class DependencyResolvingService : IDependencyResolvingService
{
    private readonly ILifetimeScope _scope;
    private readonly IProjectContext _projectContext;
    private readonly IExtendedLogger _logger;

    public DependencyResolvingService(ILifetimeScope scope, IProjectContextProvider projectContextProvider,
        IExtendedLogger logger)
    {
        _scope = scope;
        // The context is captured once here, so every call uses the context that was current when
        // the service was built.
        _projectContext = projectContextProvider.GetProjectContext();
        _logger = logger;
    }

    public async Task<PackageManagerResolutionResults> ResolveDependenciesConfig(ManifestResolvingConfiguration config)
    {
        var (projectPath, scanArguments) = _projectContext;
        var resolveOptions = config.ResolveOptions;

        // The check comes before any resolver lookup, so an excluded manifest never throws for a
        // missing resolver name.
        if (config.IsIgnored)
        {
            _logger.Info($"Manifest file {config.ManifestFileRelativePath} is excluded by the scan's exclude patterns");
            return new PackageManagerResolutionResults(new DependencyResolutionResult
            {
                PackageManagerFile = config.ManifestFileRelativePath,
                ResolvingModuleType = ResolvingModuleTypeConverter.DependencyTypeToResolvingModuleType(resolveOptions.DependencyType),
                DependencyResolverStatus = DependencyResolverStatus.UserExcluded
            });
        }

        // Dependency resolvers take precedence: a name that is registered for both interfaces
        // never reaches the container branch.
        if (_scope.TryResolveNamed<IDependencyResolver>(resolveOptions.DependencyResolver, out var dependencyResolver))
        {
            var diagnosticsScope = _projectContext.GetRootDiagnosticsScope();
            // ShouldUseNewTreeStructure chooses between the two resolver methods, whose parameter
            // orders differ, so arguments must be kept in their own order for each.
            var result = scanArguments.ShouldUseNewTreeStructure
                ? await dependencyResolver.ResolveDependenciesNewTree(diagnosticsScope, resolveOptions, projectPath,
                    config.ManifestFileRelativePath)
                : await dependencyResolver.ResolveDependencies(projectPath, config.ManifestFileRelativePath,
                    resolveOptions, diagnosticsScope);
            return new PackageManagerResolutionResults(result);
        }

        if (_scope.TryResolveNamed<IContainerResolver>(resolveOptions.DependencyResolver, out var containerResolver))
        {
            var containerResult = await containerResolver.ResolveContainers(projectPath, resolveOptions);
            // The result goes in by named argument, so the package-manager result stays empty.
            return new PackageManagerResolutionResults(containerResolutionResult: containerResult);
        }

        throw new InvalidOperationException(
            $"No resolver is registered under the name {resolveOptions.DependencyResolver} for {config.ManifestFileRelativePath}");
    }
}
