/*
 * Resolves the dependencies of an sbt build file into either an old-tree
 * DependencyResolutionResultV1 or a new tree that is built up in the shared dependency resolution
 * service and returned by EndDependencyResolution. Each public entry point checks and combines its
 * paths, then hands off to a private worker. The worker first asks the sbt service whether the
 * manifest's folder is installed and reports ERROR_PROJECT_NOT_INSTALLED if not. It then reads
 * text-tree rows through GenerateDependencyTree, which can retry once with stub modules, flattens
 * the rows into dependencies, and turns failures into a status and message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using Peldera.SourceResolver.Sbt.Models;
using Peldera.SourceResolver.Sbt.Services;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;

namespace Peldera.SourceResolver.Sbt;

public sealed class SbtDependencyResolver : IDependencyResolver
{
    private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly ISbtFallbackService _sbtFallbackService;
    private readonly IScanArguments _scanArguments;
    private readonly ISbtService _sbtService;

    public SbtDependencyResolver(
        ISbtService sbtService,
        ISbtFallbackService sbtFallbackService,
        IScanArgumentsProvider scanArgumentsProvider,
        IDependencyResolutionService dependencyResolutionService
    )
    {
        _sbtService = sbtService;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _sbtFallbackService = sbtFallbackService;
        _dependencyResolutionService = dependencyResolutionService;
    }

    public Task<DependencyResolutionResult> ResolveDependencies(
        string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions,
        IScanMetadataCollectionScope scope
    )
    {
        Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
        Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

        using var _ = scope.StartNewScope(nameof(SbtDependencyResolver));

        // Path.Combine returns relativeFilePath unchanged when it is rooted, so baseDirectory is
        // then ignored.
        var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

        // The relative path is what the result reports, and the full path is what sbt is run
        // against.
        return TryResolveDependenciesOldTree(relativeFilePath, fullFilePath);
    }

    public Task<DependencyResolutionResult> ResolveDependenciesNewTree(
        IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions,
        string baseDirectory,
        string relativeFilePath
    )
    {
        Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
        Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

        using var _ = scope.StartNewScope(nameof(SbtDependencyResolver));

        var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

        return TryResolveDependenciesNewTree(relativeFilePath, fullFilePath);
    }

    /// <summary>
    /// Because of the exception filter, a PackageManagerException passes straight to the worker's
    /// catch when partial results are off. When they are on, one fallback retry is made, and an
    /// exception from that retry also propagates.
    /// </summary>
    private async Task<IEnumerable<DependencyServiceResolutionResult<SbtTextTreeRow>>> GenerateDependencyTree(
        string fullFilePath
    )
    {
        try
        {
            return await _sbtService.ResolveDependencies(fullFilePath);
        }
        catch (PackageManagerException ex) when (_scanArguments.ShouldResolvePartialResults)
        {
            Logger.Info(
                "SbtDependencyResolver could not resolve in standard way, working with fallback logic"
            );
            // The exception's output carries the sbt log the fallback parses for failed modules.
            return await TryToFallback(fullFilePath, ex.Output);
        }
    }

    /// <summary>
    /// The stubs are removed once the retried resolution has finished with them.
    /// </summary>
    private async Task<IEnumerable<DependencyServiceResolutionResult<SbtTextTreeRow>>> TryToFallback(
        string fullFilePath,
        string output
    )
    {
        // Stub ivy modules are written for each module the failed run's output names as missing,
        // and the folders created are kept for cleanup.
        var failedModules = _sbtFallbackService.GenerateFallbackFiles(output);

        try
        {
            return await _sbtService.ResolveDependencies(fullFilePath);
        }
        finally
        {
            // This runs whether the retry succeeds or throws, so the stubs are removed after
            // either outcome; delete failures are only logged by the fallback service.
            _sbtFallbackService.RemoveFallbackFiles(failedModules);
        }
    }

    private async Task<DependencyResolutionResult> TryResolveDependenciesOldTree(
        string relativeFilePath,
        string fullFilePath
    )
    {
        // The result starts as not installed, so the early return below needs no further setup;
        // dependencies are appended to it as the trees are read.
        var dependencyResolutionResult = new DependencyResolutionResultV1
        {
            PackageManagerFile = relativeFilePath,
            ResolvingModuleType = ResolvingModuleType.package_1_0_0,
            DependencyResolverStatus = DependencyResolverStatus.ERROR_PROJECT_NOT_INSTALLED
        };

        // Installation is checked for the folder that holds the manifest, not for the file itself.
        var isInstalled = await _sbtService.IsInstalled(new FileInfo(fullFilePath).DirectoryName);
        if (!isInstalled)
        {
            return dependencyResolutionResult;
        }

        try
        {
            var sbtTreeNodes = await GenerateDependencyTree(fullFilePath);

            // The partial flag is sticky: once any tree reports a partial result it stays true,
            // e.g. trees flagged false, true, false give SUCCESS_WITH_ERRORS.
            var isPartialResult = false;
            foreach (var treeResult in sbtTreeNodes)
            {
                dependencyResolutionResult.Dependencies.AddRange(
                    TextTreeDependencyResolver<SbtTextTreeRow>.ResolveTreeDependencies(treeResult.Dependencies)
                );

                if (!isPartialResult)
                {
                    isPartialResult = treeResult.IsPartialResult;
                }
            }

            dependencyResolutionResult.DependencyResolverStatus = isPartialResult
                ? DependencyResolverStatus.SUCCESS_WITH_ERRORS
                : DependencyResolverStatus.SUCCESS;

            return dependencyResolutionResult;
        }
        catch (PackageManagerException ex)
        {
            ex.Log(Logger);
            dependencyResolutionResult.DependencyResolverStatus = ex.Status;
            dependencyResolutionResult.Message = $"Sbt package manager failed - {ex.Message}";
            return dependencyResolutionResult;
        }
        catch (Exception ex)
        {
            Logger.Error("SbtDependencyResolver failed.", ex);
            dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.INTERNAL_ERROR;
            dependencyResolutionResult.Message = $"SbtDependencyResolver failed - {ex.Message}";
            return dependencyResolutionResult;
        }
    }

    private async Task<DependencyResolutionResult> TryResolveDependenciesNewTree(
        string relativeFilePath,
        string fullFilePath
    )
    {
        // The service holds state across calls, so it is reset before the file, the module type
        // and the not-installed status for the early return are set.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.package_1_0_0);
        _dependencyResolutionService.SetDependencyResolverStatus(
            DependencyResolverStatus.ERROR_PROJECT_NOT_INSTALLED
        );

        var isInstalled = await _sbtService.IsInstalled(new FileInfo(fullFilePath).DirectoryName);
        if (!isInstalled)
        {
            return _dependencyResolutionService.EndDependencyResolution();
        }

        try
        {
            var sbtTreeNodes = await GenerateDependencyTree(fullFilePath);

            var isPartialResult = false;
            foreach (var treeResult in sbtTreeNodes)
            {
                // Unlike the old tree, the V2 resolver writes dependencies into the service
                // instead of returning them.
                TextTreeDependencyResolverV2<SbtTextTreeRow>.ResolveTreeDependencies(
                    treeResult.Dependencies,
                    _dependencyResolutionService
                );

                if (!isPartialResult)
                {
                    isPartialResult = treeResult.IsPartialResult;
                }
            }

            // This uses the same sticky partial flag as the old-tree path.
            var dependencyResolverStatus = isPartialResult
                ? DependencyResolverStatus.SUCCESS_WITH_ERRORS
                : DependencyResolverStatus.SUCCESS;

            _dependencyResolutionService.SetDependencyResolverStatus(dependencyResolverStatus);

            return _dependencyResolutionService.EndDependencyResolution();
        }
        catch (PackageManagerException ex)
        {
            // With partial results on, only an info line is logged in place of the exception's own
            // log; the status and message are set the same way in both cases.
            if (_scanArguments.ShouldResolvePartialResults)
            {
                Logger.Info(
                    "SbtDependencyResolver could not resolve in standard way, working with fallback logic"
                );
            }
            else
            {
                ex.Log(Logger);
            }

            _dependencyResolutionService.SetDependencyResolverStatus(ex.Status);
            _dependencyResolutionService.SetMessage($"Sbt package manager failed - {ex.Message}");

            return _dependencyResolutionService.EndDependencyResolution();
        }
        catch (Exception ex)
        {
            // Other exceptions end the resolution as INTERNAL_ERROR, so the service state is
            // closed out and returned as on the other paths.
            Logger.Error("SbtDependencyResolver failed.", ex);
            _dependencyResolutionService.SetDependencyResolverStatus(
                DependencyResolverStatus.INTERNAL_ERROR
            );
            _dependencyResolutionService.SetMessage($"SbtDependencyResolver failed - {ex.Message}");
            return _dependencyResolutionService.EndDependencyResolution();
        }
    }
}
