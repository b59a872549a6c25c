/*
 * Resolves the dependency tree of a pip requirements file and reports it through a shared
 * resolution service. Both public entry points lead to one routine. It resets the service, takes
 * the first installed pip service from the configured Python versions in priority order, runs it
 * on the requirements file, and loads the returned text-tree rows into the service. It then marks
 * packages named in the requirements file as direct. Failures are recorded as a status and message
 * instead of being thrown, and the result is returned in the new or old tree shape, as the scan
 * arguments choose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using Peldera.SourceResolver.Pip.Models;
using Peldera.SourceResolver.Pip.Services;
using Autofac.Features.Indexed;

namespace Peldera.SourceResolver.Pip
{
    public sealed class PipDependencyResolver : IDependencyResolver
    {
        private readonly IExtendedLogger _logger;
        private readonly IScanArguments _scanArguments;
        /// <summary>
        /// Pip service factories keyed by Python version; GetPipConfigs looks up one factory for
        /// each version listed in the options.
        /// </summary>
        private readonly IIndex<PythonVersion, IPipServiceFactory> _pipServiceFactories;
        /// <summary>
        /// Holds the state built up across the steps of one resolution; that state is reset at the
        /// start of every run.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;

        public PipDependencyResolver(
            IIndex<PythonVersion, IPipServiceFactory> pipServiceFactories,
            IDependencyResolutionService dependencyResolutionService,
            IScanArgumentsProvider scanArgumentsProvider,
            IExtendedLogger logger)
        {
            _logger = logger;
            _pipServiceFactories = pipServiceFactories;
            // Scan arguments are read once, at construction, and later decide which tree shape
            // EndDependencyResolution returns.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _dependencyResolutionService = dependencyResolutionService;
        }

        public Task<DependencyResolutionResult> ResolveDependencies(string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions,
            IScanMetadataCollectionScope scope)
        {
            return BuildResolutionResult(scope, resolveOptions, baseDirectory, relativeFilePath);
        }

        /// <summary>
        /// Behaves exactly like ResolveDependencies; only the parameter order differs.
        /// </summary>
        public Task<DependencyResolutionResult> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string baseDirectory, string relativeFilePath)
        {
            return BuildResolutionResult(scope, resolveOptions, baseDirectory, relativeFilePath);
        }

        private async Task<DependencyResolutionResult> BuildResolutionResult(IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string baseDirectory,
            string relativeFilePath)
        {
            // Diagnostics for this run go into a child scope named after this class, which is
            // disposed when the method returns.
            using var internalScope = scope.StartNewScope(nameof(PipDependencyResolver));

            var requirementPath = Path.Combine(baseDirectory, relativeFilePath);

            // Clears state left by a previous run before the file, module type and status are set;
            // if no pip is found, the status stays Unknown.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.PackageManager);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Unknown);

            // The service is null when no configured version reports pip as installed; usedVersion
            // is then Version3 and is not used.
            var (pipService, usedVersion) = await GetPipConfigs(internalScope, resolveOptions);
            if (pipService == null)
            {
                _logger.Error("No Pip package manager is installed");
                _dependencyResolutionService.SetMessage("No Pip package manager is installed");
                return EndDependencyResolution();
            }

            internalScope.AddDiagnosticStringValue("pythonSelectedVersion", usedVersion.ToString());

            try
            {
                var (packages, isPartialResult) = await pipService.ResolveDependencies(requirementPath, scope);

                TextTreeDependencyResolverV2<PipTextTreeRow>.ResolveTreeDependencies(packages, _dependencyResolutionService);

                // A partial result from pip maps to PartiallyResolved instead of Finished.
                _dependencyResolutionService.SetDependencyResolverStatus(isPartialResult
                    ? DependencyResolverStatus.PartiallyResolved
                    : DependencyResolverStatus.Finished);

                // Direct dependencies are those whose Id.Name is among the requirements file's
                // package names, matched with the default case-sensitive string comparison; for
                // example, if only requests is listed and the tree holds requests and its child
                // urllib3, only requests is marked direct.
                var requirementsPackagesNames = RequirementsParser.GetPackageNames(requirementPath).ToHashSet();

                _dependencyResolutionService.MarkDependenciesAsDirect(dependency =>
                    requirementsPackagesNames.Contains(dependency.Id.Name));
            }
            catch (PackageManagerException e)
            {
                e.Log(_logger);
                // The exception's own status replaces the one set above; any other exception type
                // is recorded as Unexpected.
                _dependencyResolutionService.SetDependencyResolverStatus(e.Status);
                _dependencyResolutionService.SetMessage($"Pip package manager failed - {e.Message}");
            }
            catch (Exception e)
            {
                _logger.Error("PipDependencyResolver failed.", e);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Unexpected);
                _dependencyResolutionService.SetMessage($"Pip package manager failed - {e.Message}");
            }
            finally
            {
                // Runs on success and on both failure paths, so the service chosen by
                // GetPipConfigs is released here.
                pipService.Dispose();
            }

            return EndDependencyResolution();
        }

        private DependencyResolutionResult EndDependencyResolution()
        {
            return _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution()
                : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        private async Task<(IPipService, PythonVersion)> GetPipConfigs(IScanMetadataCollectionScope internalScope, ResolveOptions resolveOptions)
        {
            // The cast requires the options to be PipResolveOptions; any other ResolveOptions type
            // throws InvalidCastException.
            var pipResolveOptions = (PipResolveOptions)resolveOptions;

            var priorities = pipResolveOptions.VersionsByPriority;
            internalScope.AddDiagnosticNumericValue("resolveVersionsCount", priorities.Count());

            foreach (var resolveVersion in priorities)
            {
                // A new service is created for each version. One that is not installed is disposed
                // before the next version is tried, and the first installed one goes back to the
                // caller, which disposes it. For example, with the default order Version3 then
                // Version2 and only the Python 2 pip present, the Version3 service is disposed and
                // Version2 is returned.
                var pipService = _pipServiceFactories[resolveVersion].Create();
                if (await pipService.IsInstalled())
                {
                    return (pipService, resolveVersion);
                }

                _logger.Info($"No installed tool was found for Python {resolveVersion}, trying the fallback...");
                pipService.Dispose();
            }

            return (null, PythonVersion.Version3);
        }
    }
}
