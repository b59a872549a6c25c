/*
 * Resolves a NuGet project file into packages. It asks the NuGet service for a lock file and walks
 * its dependency table for each target framework. ResolveDependencies builds a flat V1 result
 * itself. ResolveDependenciesNewTree fills the injected resolution service between a reset and
 * EndDependencyResolution, which returns the result. Both paths keep only Direct and Transitive
 * entries, standardize framework names, and fold a package seen under several frameworks into one
 * entry. If the service reports that the CLI cannot resolve, both return early with the status
 * still EngineInProgress.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Nuget.Models;
using Peldera.SourceResolver.Nuget.NugetTargetFramework;
using Peldera.SourceResolver.Nuget.Services;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using MoreLinq.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Nuget;

public sealed class NugetDependencyResolver : IDependencyResolver
{
    private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Holds per-call state: ResolveDependenciesNewTree resets it at the start and reads the result
    /// out with EndDependencyResolution.
    /// </summary>
    private readonly IDependencyResolutionService _dependencyResolutionService;

    /// <summary>
    /// Runs the actual resolution and returns an optional lock file keyed by target framework.
    /// </summary>
    private readonly INugetService _nugetService;

    public NugetDependencyResolver(INugetService nugetService, IDependencyResolutionService dependencyResolutionService)
    {
        _nugetService = nugetService;
        _dependencyResolutionService = dependencyResolutionService;
    }

    public async Task<DependencyResolutionResult> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions,
        IScanMetadataCollectionScope scope)
    {
        Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
        Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

        // Target framework diagnostics go into this child scope, which is also handed to the NuGet
        // service; it is disposed when the method returns.
        using var internalScope = scope.StartNewScope("NugetDependencyResolver");
        {
            string fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

            var dependencyResolutionResult = new DependencyResolutionResultV1(null)
            {
                PackageManagerFile = relativeFilePath,
                ResolvingModuleType = ResolvingModuleType.Nuget,
                DependencyResolverStatus = DependencyResolverStatus.EngineInProgress,
            };

            // The early return carries no dependencies and leaves the status at EngineInProgress.
            if (await _nugetService.IsUnableToResolveThroughCli())
            {
                Logger.Error("Nuget package manager is not installed");
                return dependencyResolutionResult;
            }

            try
            {
                string nugetConfigPath = null;

                // A null config path is passed on when the options are of another type or carry no
                // path.
                if (resolveOptions is NugetResolveOptions nugetResolveOptions)
                {
                    nugetConfigPath = nugetResolveOptions.NugetConfigFullPath.HasValue
                        ? nugetResolveOptions.NugetConfigFullPath.Value
                        : null;
                }

                var projectLockFile = await _nugetService.ResolveDependencies(fullFilePath, internalScope, nugetConfigPath);
                // Completed is set before the lock file is examined, so an absent lock file still
                // reports EngineCompleted with no dependencies.
                dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.EngineCompleted;

                if (projectLockFile.HasValue)
                {
                    var lockFile = projectLockFile.Value;

                    if (lockFile?.TargetFrameWorks is not null)
                    {
                        var allDependencies = new Dictionary<ResolvedDependencyId, ResolvedDependencyV1>();

                        // Frameworks are processed in turn into one dictionary keyed by
                        // ResolvedDependencyId, so the same package under two frameworks goes
                        // through AddOrMergeValue rather than being listed twice.
                        lockFile.TargetFrameWorks.ForEach((targetFramework) =>
                        {
                            internalScope.AddDiagnosticStringValue("targetFramework", targetFramework.Key);

                            targetFramework.Value.Where(s => IsSupportedDependencyType(s.Value.Type))
                                .ForEach(dependency => { CreateResolvedDependencies(allDependencies, dependency.Key, dependency.Value, targetFramework.Value, targetFramework.Key); });
                        });

                        // Dependencies are copied only after every framework is processed, so an
                        // exception partway through leaves the result list empty.
                        dependencyResolutionResult.Dependencies.AddRange(allDependencies.Values.EmptyIfNull());
                        // The lock file's own status replaces EngineCompleted as is. The new-tree
                        // path differs: it maps Ok back to EngineCompleted.
                        dependencyResolutionResult.DependencyResolverStatus = lockFile.DependencyResolverStatus;
                    }
                    else
                    {
                        Logger.Warning("Lock file contains no target frameworks. probably no project contains no dependencies");
                    }
                }
            }
            catch (PackageManagerException ex)
            {
                // The package manager exception supplies its own status, and its message is
                // prefixed for the result.
                ex.Log(Logger);
                dependencyResolutionResult.DependencyResolverStatus = ex.Status;
                dependencyResolutionResult.Message = $"Nuget package manager failed - {ex.Message}";
            }
            catch (Exception ex)
            {
                // Any other failure is reported as EngineFailed.
                Logger.Error($"NugetDependencyResolver failed.", ex);
                dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.EngineFailed;
                dependencyResolutionResult.Message = $"NugetDependencyResolver failed - {ex.Message}";
            }

            return dependencyResolutionResult;
        }
    }

    public async Task<DependencyResolutionResult> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory,
        string relativeFilePath)
    {
        Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
        Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

        using var internalScope = scope.StartNewScope("NugetDependencyResolver");
        {
            // Clears whatever the previous call left in the shared service, so it must run before
            // any Set call.
            _dependencyResolutionService.ResetDependencyResolution();
            string fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Nuget);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.EngineInProgress);

            if (await _nugetService.IsUnableToResolveThroughCli())
            {
                Logger.Error("Nuget package manager is not installed");
                // Even the early exit goes through EndDependencyResolution, so the service state
                // is always turned into the returned result.
                return _dependencyResolutionService.EndDependencyResolution();
            }

            try
            {
                string nugetConfigPath = null;

                if (resolveOptions is NugetResolveOptions nugetResolveOptions)
                {
                    nugetConfigPath = nugetResolveOptions.NugetConfigFullPath.HasValue
                        ? nugetResolveOptions.NugetConfigFullPath.Value
                        : null;
                }

                var projectLockFile = await _nugetService.ResolveDependencies(fullFilePath, internalScope, nugetConfigPath);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.EngineCompleted);

                // Keys have the form name:version, for example "PkgA:1.2.0". This lets the same
                // package and version found under different frameworks collapse into one entry.
                var allDependencies = new Dictionary<string, (ResolvedDependencyId dependencyId, ResolvedDependencyV2 resolvedDependency)>();

                if (projectLockFile.HasValue)
                {
                    var lockFile = projectLockFile.Value;

                    if (lockFile?.TargetFrameWorks is not null)
                    {
                        lockFile.TargetFrameWorks.ForEach((targetFramework) =>
                        {
                            internalScope.AddDiagnosticStringValue("targetFramework", targetFramework.Key);

                            targetFramework.Value.Where(s => IsSupportedDependencyType(s.Value.Type))
                                .ForEach(dependency =>
                                    AddAllResolvedDependenciesV2(allDependencies, dependency.Key, dependency.Value, targetFramework.Value, targetFramework.Key));
                        });

                        // Relationships are built only after every framework has been merged, so a
                        // child listed under any framework can be linked.
                        CreateRelationshipBetweenResolvedDependenciesV2(allDependencies);
                        // A partial resolution carried by the lock file replaces completed.
                        _dependencyResolutionService.SetDependencyResolverStatus(
                            lockFile.DependencyResolverStatus == DependencyResolverStatus.Ok
                                ? DependencyResolverStatus.EngineCompleted
                                : lockFile.DependencyResolverStatus);
                    }
                    else
                    {
                        Logger.Warning("Lock file contains no target frameworks. Probably the project does not contain dependencies");
                    }
                }
            }
            catch (PackageManagerException ex)
            {
                ex.Log(Logger);
                _dependencyResolutionService.SetDependencyResolverStatus(ex.Status);
                _dependencyResolutionService.SetMessage($"Nuget package manager failed - {ex.Message}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception was thrown while trying to resolve file {relativeFilePath} with Resolver {typeof(NugetDependencyResolver)}", ex);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.EngineFailed);
                _dependencyResolutionService.SetMessage($"NugetDependencyResolver failed - {ex.Message}");
            }

            return _dependencyResolutionService.EndDependencyResolution();
        }
    }

    /// <summary>
    /// Any other dependency type is skipped as a top-level entry. It can still appear as a child,
    /// because child lookups use the unfiltered framework table.
    /// </summary>
    private static bool IsSupportedDependencyType(NugetDependencyType dependencyType) =>
        dependencyType is NugetDependencyType.Direct or NugetDependencyType.Transitive;

    private void CreateResolvedDependencies(Dictionary<ResolvedDependencyId, ResolvedDependencyV1> allResolvedDependencies, string dependencyName,
        ProjectLockFileDependency lockFileDependency, Dictionary<string, ProjectLockFileDependency> projectLockFileDependencies, string targetFramework)
    {
        // The parent is marked direct only for Direct entries, and its framework set starts with
        // this one standardized framework.
        var resolvedDependency = ResolvedDependencyCreatorV1.CreateNuget(dependencyName, lockFileDependency.Version,
            lockFileDependency.Type == NugetDependencyType.Direct, new HashSet<string> { NugetTargetFrameworkStandardizer.GetStandard(targetFramework) });
        lockFileDependency.Dependencies.EmptyIfNull().ForEach(s =>
        {
            var (name, _) = s;
            // This is a case-insensitive linear scan of the framework table. A miss yields a
            // default pair whose Value is null, which the next check skips.
            var dependency = projectLockFileDependencies.FirstOrDefault(entry => entry.Key.EqualsIgnoreCase(name)).Value;

            if (dependency is null)
            {
                return;
            }

            // Children are always created as not direct, with the version taken from the framework
            // table rather than from the declared entry.
            var child = ResolvedDependencyCreatorV1.CreateNuget(name, dependency.Version, false, new HashSet<string> { NugetTargetFrameworkStandardizer.GetStandard(targetFramework) });

            resolvedDependency.AddChild(child.Id);

            // The child is added before its parent, and entries that share an Id both go through
            // AddOrMergeValue.
            allResolvedDependencies.AddOrMergeValue(child);
        });

        allResolvedDependencies.AddOrMergeValue(resolvedDependency);
    }

    private void CreateRelationshipBetweenResolvedDependenciesV2(IDictionary<string, (ResolvedDependencyId dependencyId, ResolvedDependencyV2 resolvedDependency)> allDependencies)
    {
        foreach (var dependency in allDependencies)
        {
            var resolvedDependency = dependency.Value.resolvedDependency;
            var children = resolvedDependency.Children;

            // Every collected package is registered with the service, whether or not it has
            // children.
            _dependencyResolutionService.AddDependency(resolvedDependency);

            children.ForEach(s =>
            {
                // A miss leaves the default tuple with both fields null, hence the check below. A
                // child is linked only when its string form equals a name:version key exactly.
                allDependencies.TryGetValue(s.ToString(), out var dependencyChild);

                if (dependencyChild.dependencyId is not null && dependencyChild.resolvedDependency is not null)
                {
                    // Children whose package was never collected as a supported type have no entry
                    // here and get no edge.
                    _dependencyResolutionService.AddChildDependency(resolvedDependency, dependencyChild.resolvedDependency);
                }
            });
        }
    }

    private void AddAllResolvedDependenciesV2(IDictionary<string, (ResolvedDependencyId dependencyId, ResolvedDependencyV2 resolvedDependency)> allDependencies, string dependencyName,
        ProjectLockFileDependency lockFileDependency, Dictionary<string, ProjectLockFileDependency> projectLockFileDependencies, string targetFramework)
    {
        // Example: dependency "PkgA" at version "1.2.0" gives the key "PkgA:1.2.0".
        var packageFullName = dependencyName + ":" + lockFileDependency.Version;
        // A fresh Guid is made on every call. When the key already exists this object is discarded
        // after its children are merged, so the first framework's instance and Id stay.
        var resolvedDependency = ResolvedDependencyCreatorV2.CreateNuget(Guid.NewGuid(), dependencyName, lockFileDependency.Version,
            lockFileDependency.Type == NugetDependencyType.Direct, new HashSet<string> { NugetTargetFrameworkStandardizer.GetStandard(targetFramework) });
        lockFileDependency.Dependencies.EmptyIfNull().ForEach(s =>
        {
            // Only the child's name is used; the version comes from the framework's own entry for
            // that name.
            var (name, _) = s;
            var dependency = projectLockFileDependencies.FirstOrDefault(entry => entry.Key.EqualsIgnoreCase(name)).Value;

            if (dependency is null)
            {
                return;
            }

            // Children are recorded only as ids here. The links to their entries are resolved
            // later, in CreateRelationshipBetweenResolvedDependenciesV2.
            resolvedDependency.Children.Add(new ChildDependencyId(name, dependency.Version));
        });

        if (!allDependencies.ContainsKey(packageFullName))
        {
            allDependencies[packageFullName] = (resolvedDependency.Id, resolvedDependency);
        }
        else
        {
            var existedDependency = allDependencies[packageFullName].resolvedDependency;

            // With net6.0 seen first and net8.0 second, the existing entry gains the second
            // framework's standardized name.
            existedDependency.TargetFrameworks.Add(NugetTargetFrameworkStandardizer.GetStandard(targetFramework));
            // Except drops children already listed, as judged by ChildDependencyId equality, so
            // children repeated across frameworks are not appended twice.
            existedDependency.Children.AddRange(resolvedDependency.Children.Except(existedDependency.Children));
        }
    }
}
