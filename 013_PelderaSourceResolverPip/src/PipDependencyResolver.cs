/*
 * Resolves a pip requirements file into a flat dependency list in two ways. ResolveDependencies
 * fills and returns a V1 result object, while ResolveDependenciesNewTree records everything in the
 * injected resolution service and returns what that service builds when the run is ended. Both
 * call GetPipConfigs, which tries Python versions in the order the options give and keeps the
 * first pip service that reports itself installed. That service runs pip on the file and returns
 * text-tree rows plus a cycle flag. A dependency is marked direct when its name appears in the
 * requirements file, and failures become a status and message rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.Pip.Services;
using System.IO;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Pip
{
    /// <summary>
    /// Resolves pip dependencies by: construct dependency-tree, extracting all dependency children and calculating the transitive edge between them
    /// and constructing a flat list of these dependencies as a result.
    /// </summary>
    /// <seealso cref="IDependencyResolver" />
    public sealed class PipDependencyResolver : IDependencyResolver
    {
        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Pip service factories keyed by Python version; GetPipConfigs indexes this with each
        /// version from the options in priority order.
        /// </summary>
        private readonly IIndex<PythonVersion, IPipServiceFactory> _pipServiceFactories;
        private readonly IDependencyResolutionService _dependencyResolutionService;

        public PipDependencyResolver(IIndex<PythonVersion, IPipServiceFactory> pipServiceFactories, IDependencyResolutionService dependencyResolutionService)
        {
            _pipServiceFactories = pipServiceFactories;
            _dependencyResolutionService = dependencyResolutionService;
        }

        /// <inheritdoc />
        public async Task<DependencyResolutionResult> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions,
            IScanMetadataCollectionScope scope)
        {
            using IScanMetadataCollectionScope internalScope = scope.StartNewScope(nameof(PipDependencyResolver));
            // The combined path is passed to pip and is also read again by RequirementsParser to
            // decide which dependencies are direct.
            string fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

            DependencyResolutionResultV1 dependencyResolutionResult = new()
            {
                PackageManagerFile = relativeFilePath, ResolvingModuleType = ResolvingModuleType.Pip, DependencyResolverStatus = DependencyResolverStatus.Succeeded
            };

            // Stays null when no pip is installed or pip throws; that null makes the method return
            // the bare result, which carries the failure status and message.
            DependencyServiceResolutionResult<Models.PipTextTreeRow>? lastKnownResolvedDependencies = null;
            (IPipService? installedPipService, PythonVersion versionUsedForResolving) = await GetPipConfigs(internalScope, resolveOptions);
            if (installedPipService != null)
            {
                internalScope.AddDiagnosticStringValue("pythonSelectedVersion", versionUsedForResolving.ToString());

                try
                {
                    // Returns the parsed text-tree rows together with a flag saying whether
                    // dependency cycles were found.
                    lastKnownResolvedDependencies = await installedPipService.ResolveDependencies(fullFilePath, internalScope);
                }
                catch (PackageManagerException e)
                {
                    e.Log(Logger);
                    // A PackageManagerException carries its own status, which is kept instead of a
                    // generic Failed.
                    dependencyResolutionResult.DependencyResolverStatus = e.Status;
                    dependencyResolutionResult.Message = "Pip package manager failed - " + e.Message;
                }
                catch (Exception e)
                {
                    Logger.Error($"{nameof(PipDependencyResolver)} failed.", e);
                    dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.Failed;
                    dependencyResolutionResult.Message = $"{nameof(PipDependencyResolver)} failed - " + e.Message;
                }
            }
            else
            {
                Logger.Error("No Pip package manager is installed");
                dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.Failed;
                dependencyResolutionResult.Message = "No Pip package manager is installed";
            }

            // Disposed once here after the attempt; GetPipConfigs has already disposed every
            // service it created and did not select.
            installedPipService?.Dispose();
            // Example: when pip succeeds, the rows are parsed and the status becomes a Completed
            // value; when pip throws, the result keeps the status and message set in the catch
            // block.
            return lastKnownResolvedDependencies != null
                ? PrepareDependencyResolutionResult(lastKnownResolvedDependencies, fullFilePath, dependencyResolutionResult)
                : dependencyResolutionResult;
        }

        /// <summary>
        /// Follows the same flow as ResolveDependencies, but all state goes into the shared
        /// resolution service, and the return value is whatever EndDependencyResolution builds.
        /// </summary>
        public async Task<DependencyResolutionResult> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            using var internalScope = scope.StartNewScope(nameof(PipDependencyResolver));
            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

            // The reset is done before any setter for this run, and EndDependencyResolution at the
            // end closes it.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Pip);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Succeeded); 

            (var installedPipService, var versionUsedForResolving) = await GetPipConfigs(internalScope, resolveOptions);
            // With no installed pip this returns null instead of a result, so callers of this
            // method have to handle null.
            if (installedPipService == null)
            {
                Logger.Error("No Pip package manager is installed");
                return null;
            }

            internalScope.AddDiagnosticStringValue("pythonSelectedVersion", versionUsedForResolving.ToString());
            try
            {
                (var resolvedDependencies, var cyclesFound) = await installedPipService.ResolveDependencies(fullFilePath, internalScope);

                // Passes the rows and the resolution service to the V2 text-tree parser; no return
                // value is used, so parsed dependencies reach the result only through that
                // service.
                Peldera.SourceResolver.PackageManagersDomain.TextTreeParser.TextTreeDependencyResolverV2<Models.PipTextTreeRow>.ResolveTreeDependencies(resolvedDependencies, _dependencyResolutionService);
                // Cycles in the tree set the status to CompletedWithViolatedDepsIntegrity;
                // otherwise it becomes CompletedWithLockedVersions.
                _dependencyResolutionService.SetDependencyResolverStatus(

                    cyclesFound

                        ? DependencyResolverStatus.CompletedWithViolatedDepsIntegrity

                        : DependencyResolverStatus.CompletedWithLockedVersions
                );

                // A dependency is direct when its name is in the requirements file; the HashSet
                // uses the default ordinal, case-sensitive comparer, so names must match exactly.
                var requirementsPackagesNames = RequirementsParser.GetPackageNames(fullFilePath).ToHashSet();
                _dependencyResolutionService.MarkDependenciesAsDirect(resolvedDependency => requirementsPackagesNames.Contains(resolvedDependency.Id.Name));
            }
            catch (PackageManagerException e)
            {
                e.Log(Logger);
                _dependencyResolutionService.SetDependencyResolverStatus(e.Status);
                _dependencyResolutionService.SetMessage("Pip package manager failed - " + e.Message);
            }
            catch (Exception e)
            {
                Logger.Error($"{nameof(PipDependencyResolver)} failed.", e);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
                _dependencyResolutionService.SetMessage("Pip package manager failed - " + e.Message);
            }
            finally
            {
                // Runs on success and on failure, so the service selected by GetPipConfigs is
                // disposed once a resolution was attempted.
                installedPipService.Dispose();
            }

            return _dependencyResolutionService.EndDependencyResolution();
        }

        /// <summary>
        /// Returns the first service whose IsInstalled check passes, together with its version;
        /// when none passes it returns null with Python3, and callers only look at the null.
        /// </summary>
        private async Task<(IPipService? PipService, PythonVersion UsedVersion)> GetPipConfigs(IScanMetadataCollectionScope internalScope, ResolveOptions resolveOptions)
        {
            // This is a direct cast: options of any other type throw InvalidCastException, which
            // neither caller catches because the call sits outside their try blocks.
            PipResolveOptions pipResolveOptions = (PipResolveOptions)resolveOptions;
            IEnumerable<PythonVersion> versionsByPriority = pipResolveOptions.VersionsByPriority;
            internalScope.AddDiagnosticNumericValue("resolveVersionsCount", versionsByPriority.Count());
            foreach (PythonVersion resolveVersion in versionsByPriority)
            {
                IPipServiceFactory factory = _pipServiceFactories[resolveVersion];
                IPipService pipService = factory.Create();
                if (await pipService.IsInstalled())
                {
                    return (pipService, resolveVersion);
                }

                Logger.Info($"No installed tool was found for Python {resolveVersion}, trying the fallback...");
                pipService.Dispose();
            }

            return (null, PythonVersion.Python3);
        }

        /// <summary>
        /// Parses the rows into V1 dependencies, flags the direct ones, appends them to the given
        /// result and sets its final status.
        /// </summary>
        private static DependencyResolutionResult PrepareDependencyResolutionResult(DependencyServiceResolutionResult<Models.PipTextTreeRow> resolvedDependencies,
            string fullRequirementsFilePath,
            DependencyResolutionResultV1 dependencyResolutionResult)
        {
            var requirementsPackagesNames = RequirementsParser.GetPackageNames(fullRequirementsFilePath).ToHashSet();
            (IReadOnlyCollection<Models.PipTextTreeRow> resolvedRows, bool cyclesFound) = resolvedDependencies;
            // EmptyIfNull turns a null parse result into an empty sequence, so the loop and
            // AddRange below simply add nothing.
            IEnumerable<ResolvedDependencyV1> resolvedDependenciesList =
                PackageManagersDomain.TextTreeParser.TextTreeDependencyResolver<Models.PipTextTreeRow>.ResolveTreeDependencies(resolvedRows).EmptyIfNull();
            foreach (ResolvedDependencyV1 resolvedDependency in resolvedDependenciesList)
            {
                // Example: a requirements file listing only requests marks the requests entry
                // direct and leaves its transitive dependencies indirect.
                if (requirementsPackagesNames.Contains(resolvedDependency.Id.Name))
                {
                    resolvedDependency.IsDirect = true;
                }
            }

            dependencyResolutionResult.Dependencies.AddRange(resolvedDependenciesList);
            dependencyResolutionResult.DependencyResolverStatus =
                cyclesFound
                    ? DependencyResolverStatus.CompletedWithViolatedDepsIntegrity
                    : DependencyResolverStatus.CompletedWithLockedVersions;

            return dependencyResolutionResult;
        }
    }
}
