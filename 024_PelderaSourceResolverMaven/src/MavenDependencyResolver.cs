/*
 * Resolves the dependencies of one Maven manifest. Both public entry points wrap the same private
 * Resolve in a logger span named after the entry point. Resolve needs MavenResolveOptions. It
 * works out the project directory from the manifest's relative path, opens a child metadata scope
 * and asks IMavenService for the result. If that call throws and the scan arguments allow partial
 * results, it logs the failure and falls back to INativeMavenApiService with the same child scope.
 */
using Peldera.SourceResolver.Infrastructure;
using ScanArgumentsConfiguration = Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Maven.MavenApi;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using System;
using Peldera.Infra;
using System.IO;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;

namespace Peldera.SourceResolver.Maven;


public sealed class MavenDependencyResolver : IDependencyResolver
{
    private readonly IMavenService _mavenService;
    private readonly INativeMavenApiService _nativeMavenApiService;
    private readonly ScanArgumentsConfiguration.IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;

    public MavenDependencyResolver(IMavenService mavenService,
        INativeMavenApiService nativeMavenApiService,
        ScanArgumentsConfiguration.IScanArgumentsProvider scanArgumentsProvider,
        IExtendedLogger logger)
    {
        _mavenService = mavenService;
        _nativeMavenApiService = nativeMavenApiService;
        // The scan arguments are read once here, so this instance never sees later changes to what
        // the provider returns.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _logger = logger;
    }

    public Task<DependencyResolutionResult> ResolveDependencies(string baseDirectory,  string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
    {
        return _logger.CaptureSpanAsync(nameof(ResolveDependencies), () => Resolve(baseDirectory, relativeFilePath, resolveOptions, scope));
    }

    /// <summary>
    /// The parameter order differs from ResolveDependencies, but the call is forwarded the same
    /// way; only the span name differs.
    /// </summary>
    public Task<DependencyResolutionResult> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
    {
        return _logger.CaptureSpanAsync(nameof(ResolveDependenciesNewTree), () => Resolve(baseDirectory, relativeFilePath, resolveOptions, scope));
    }

    private async Task<DependencyResolutionResult> Resolve(string baseDirectory,
        string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
    {
        // Guards the cast on the next line, which would otherwise throw for other option types.
        Ensure.That("Resolve options are not from Maven", resolveOptions is MavenResolveOptions);
        MavenResolveOptions options = (MavenResolveOptions)resolveOptions;
        // This can be null when the options were built without a configuration path; it is passed
        // on as it is.
        string configFilePath = options.ConfigFileFullPath;

        // Base "/repo" with "app/x" gives "/repo/app", and a bare "x" gives "/repo" because the
        // directory name is empty; the fallback to "" covers a null directory name.
        var projectPath = Path.Combine(baseDirectory, Path.GetDirectoryName(relativeFilePath) ?? "");
        var mavenScope = scope.StartNewScope(MavenResolution.MavenDependencyResolutionScope);
        try
        {
            return
                    await _mavenService.TryResolveDependencies(mavenScope, options, projectPath, relativeFilePath, configFilePath);
        }
        catch (Exception) when (_scanArguments.ShouldResolvePartialResults)
        {
            _logger.Info($"{nameof(MavenDependencyResolver)} could not resolve in standard way, working with fallback logic");
            // The fallback gets the base directory and the relative path, not the project path or
            // options, so the configuration file is not used here.
            return await _nativeMavenApiService.TryResolvePartialResults(baseDirectory, relativeFilePath, mavenScope);
        }
    }
}
