/*
 * Resolves one Poetry manifest in four steps: it resets the shared dependency resolution service,
 * validates the options, hands the actual work to the Poetry service, and then records the outcome
 * status on that same service before ending it. Both public entry points run the same private path
 * inside a logging span and differ only in span name and parameter order. Whether a new-tree or
 * old-tree result is returned depends on scan arguments read once at construction. Failures are
 * not rethrown: they are logged and turned into a result carrying an error status and the
 * exception message.
 */
using System.Diagnostics.CodeAnalysis;
using CleanArchitecture.Attributes;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Poetry.Services;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;

namespace Peldera.SourceResolver.Poetry;

[ExcludeFromCodeCoverage]
[UseCase]
public sealed class PoetryDependencyResolver : IDependencyResolver
{
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IPoetryService _poetryService;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;

    public PoetryDependencyResolver(
        IDependencyResolutionService dependencyResolutionService,
        IPoetryService poetryService,
        IScanArgumentsProvider scanArgumentsProvider,
        IExtendedLogger logger)
    {
        _dependencyResolutionService = dependencyResolutionService;
        _poetryService = poetryService;
        // Scan arguments are fetched once here, so every later call on this instance uses the same
        // tree-structure setting.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _logger = logger;
    }

    public Task<DependencyResolutionResult> ResolveDependencies(string baseDirectory, string relativeFilePath,
        ResolveOptions resolveOptions, IScanMetadataCollectionScope scope) =>
        _logger.CaptureSpanAsync($"File: {relativeFilePath}", () => BuildDependencyResolutionResults(scope, resolveOptions, baseDirectory, relativeFilePath),
            "PoetryDependencyResolver: old tree");
    
    public Task<DependencyResolutionResult> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, 
        ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath) => 
        _logger.CaptureSpanAsync($"File: {relativeFilePath}", () => BuildDependencyResolutionResults(scope, resolveOptions, baseDirectory, relativeFilePath),
            "PoetryDependencyResolver: new tree");

    private async Task<DependencyResolutionResult> BuildDependencyResolutionResults(
        IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions, 
        string baseDirectory, string relativeFilePath)
    {
        _logger.Info("Started Poetry ResolveDependencies");

        // Clears state left by a previous resolution; it must run before the Poetry service adds
        // dependencies to the same service instance.
        _dependencyResolutionService.ResetDependencyResolution();

        // Both the concrete options type and the Poetry dependency type are required. Otherwise an
        // empty result is returned directly, bypassing GetDependencyResolutionResult, so no status
        // or file is recorded.
        if (resolveOptions is not PoetryResolveOptions poetryResolveOptions 
            || resolveOptions.DependencyType != DependencyType.Poetry)
        {
            _logger.Error("This project should not be resolved by Poetry");
            return _scanArguments.ShouldUseNewTreeStructure
                ? new DependencyResolutionResultV2(null, null)
                : new DependencyResolutionResultV1(null);
        }

        // The analyzer sets this for poetry.lock entries, so only the manifest in a folder
        // triggers the Poetry commands.
        if (poetryResolveOptions.FileShouldNotBeResolved)
        {
            return GetDependencyResolutionResult(DependencyResolverStatus.SkippedDueToNotPrimaryFile,
                relativeFilePath);
        }

        try
        {
            await _poetryService.ResolveDependencyTree(scope, poetryResolveOptions, baseDirectory,
                relativeFilePath, _dependencyResolutionService);
        }
        catch (PrerequisiteException ex)
        {
            // PoetryService throws this when Poetry is not installed. It is caught before the
            // general handler so that it maps to MissingDependencies instead of ErrorResolved.
            _logger.Error(ex.Message, ex);
            return GetDependencyResolutionResult(DependencyResolverStatus.MissingDependencies,
                relativeFilePath, ex.Message);
        }
        catch (Exception ex)
        {
            // Any other exception from the Poetry service is reported as ErrorResolved, with the
            // exception text as the message.
            _logger.Error(ex.Message, ex);
            return GetDependencyResolutionResult(DependencyResolverStatus.ErrorResolved,
                relativeFilePath, ex.Message);
        }

        return GetDependencyResolutionResult(DependencyResolverStatus.FullResolved, relativeFilePath);
    }

    private DependencyResolutionResult GetDependencyResolutionResult(
        DependencyResolverStatus dependencyResolverStatus, string manifestFileRelativePath,
        string? message = null)
    {
        // Records module type, status, file and message on the shared service, then ends the
        // resolution, which yields the collected dependencies in the new or old tree shape.
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.PoetryDependencyResolver);
        _dependencyResolutionService.SetDependencyResolverStatus(dependencyResolverStatus);
        _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
        _dependencyResolutionService.SetMessage(message ?? string.Empty);

        return _scanArguments.ShouldUseNewTreeStructure 
            ? _dependencyResolutionService.EndDependencyResolution() 
            : _dependencyResolutionService.EndDependencyResolutionOldTree();
    }
}
