/*
 * Reads the XML manifest file at a relative path and reports each package it lists as a direct
 * NuGet dependency. Both entry points follow the same path. GetDirectDependenciesFromFile
 * deserializes the file, and each package becomes a resolved dependency that carries one
 * standardized target framework. Entries with the same name and version are then merged so their
 * framework sets combine. ResolveDependencies builds and returns a DependencyResolutionResultV1
 * itself, while ResolveDependenciesNewTree writes into the injected resolution service, which it
 * resets, fills and ends on each call. Exceptions raised inside the try blocks are logged and
 * become a Failed status with a message instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Nuget.Models;
using Peldera.SourceResolver.Nuget.NugetTargetFramework;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Nuget
{
    public sealed class NugetLegacyDependencyResolver : IDependencyResolver
    {
        private static readonly IExtendedLogger Logger = Logging.Logger.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used only by the new-tree path, where it holds the call's result state between the
        /// setters below and EndDependencyResolution.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;

        public NugetLegacyDependencyResolver(IDependencyResolutionService dependencyResolutionService)
        {
            _dependencyResolutionService = dependencyResolutionService;
        }

        /// <summary>
        /// Returns an already-completed task. The status is Success only when reading and merging
        /// finished without throwing.
        /// </summary>
        public Task<DependencyResolutionResult> ResolveDependencies(string baseDirectory, string relativeFilePath,
            ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
        {
            using var internalScope = scope.StartNewScope(nameof(NugetLegacyDependencyResolver));
            var dependencyResolutionResult = new DependencyResolutionResultV1
            {
                PackageManagerFile = relativeFilePath,
                ResolvingModuleType = ResolvingModuleType.Nuget
            };

            try
            {
                var filePath = Path.Combine(baseDirectory, relativeFilePath);
                // The file is read and validated eagerly here, inside the try, so parse errors
                // become a Failed result. The Select itself is lazy and runs during the merge
                // below. Each package is marked direct and gets a set holding only its
                // legacy-standardized target framework.
                var directDependencies = GetDirectDependenciesFromFile(internalScope, filePath)
                    .Select(s => new ResolvedDependencyV1(s.Name, s.Version, true, s.IsDevelopment,
                        ResolvingModuleType.Nuget, false, false, default, null,
                        new HashSet<string>
                        {
                            NugetTargetFrameworkStandardizer.GetLegacyStandard(s.TargetFramework)
                        }));

                // Collapses repeated name:version entries, such as one package listed once per
                // framework.
                var resolvedDependencies = ResolveDependenciesWithMultipleTargetFrameworksV1(directDependencies);

                dependencyResolutionResult.Dependencies.AddRange(resolvedDependencies);
                dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.Success;
            }
            catch (Exception e)
            {
                Logger.Error("NugetLegacyDependencyResolver failed.", e,
                    new {relativeFilePath});
                dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.Failed;
                dependencyResolutionResult.Message = $"NugetLegacyDependencyResolver failed - {e.Message}";
            }

            return dependencyResolutionResult.ToTask<DependencyResolutionResult>();
        }

        public Task<DependencyResolutionResult> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            using var internalScope = scope.StartNewScope(nameof(NugetLegacyDependencyResolver));
            // The service is reset first. Its status starts as Failed and becomes Success only
            // after every merged dependency has been added.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Nuget);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);

            try
            {
                var filePath = Path.Combine(baseDirectory, relativeFilePath);
                // Same mapping as the V1 path plus a fresh node id per package. When duplicates
                // are merged, only the first occurrence's id survives.
                var directDependencies = GetDirectDependenciesFromFile(internalScope, filePath)
                    .Select(s => new ResolvedDependencyV2(Guid.NewGuid(), s.Name, s.Version, true, s.IsDevelopment,
                        ResolvingModuleType.Nuget, false, false, default, null,
                        new HashSet<string>
                        {
                            NugetTargetFrameworkStandardizer.GetLegacyStandard(s.TargetFramework)
                        }));
                
                var resolvedDependencies = ResolveDependenciesWithMultipleTargetFrameworksV2(directDependencies);

                foreach (var dependency in resolvedDependencies)
                {
                    _dependencyResolutionService.AddDependency(dependency);
                }
                
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
            }
            catch (Exception e)
            {
                Logger.Error("NugetLegacyDependencyResolver failed.", e,
                    new {relativeFilePath});
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
                _dependencyResolutionService.SetMessage($"NugetLegacyDependencyResolver failed - {e.Message}");
            }

            return _dependencyResolutionService.EndDependencyResolution().ToTask();
        }

        /// <summary>
        /// Opens the file read-only and deserializes the whole document. A missing file or
        /// malformed XML throws from the stream or serializer. A document that yields null or has
        /// no package list is recorded as a diagnostic and rejected with an exception, so callers
        /// never get a null sequence.
        /// </summary>
        private static IEnumerable<NugetLegacyPackage> GetDirectDependenciesFromFile(
            IScanMetadataCollectionScope internalScope,
            string fullFilePath)
        {
            using var fileStream = new FileStream(fullFilePath, FileMode.Open, FileAccess.Read);
            var serializer = new XmlSerializer(typeof(NugetLegacyPackages));
            var nugetLegacyPackages = (NugetLegacyPackages) serializer.Deserialize(fileStream);

            if (nugetLegacyPackages?.Packages == null)
            {
                internalScope.AddDiagnosticStringValue("fileContent", "Unexpected file content");
                throw new Exception("Unexpected content in nuget legacy manifest file");
            }

            return nugetLegacyPackages.Packages;
        }

        /// <summary>
        /// Keys by name:version, keeps the first occurrence and adds each later duplicate's
        /// frameworks to it. Example: A 1.0 with net45 and A 1.0 with net472 give one entry with
        /// both frameworks, while A 1.0 and A 2.0 stay separate. The default ordinal key comparison
        /// keeps names that differ only in case apart. ToList enumerates the lazy input exactly
        /// once.
        /// </summary>
        private static IEnumerable<ResolvedDependencyV1> ResolveDependenciesWithMultipleTargetFrameworksV1(
            IEnumerable<ResolvedDependencyV1> resolvedDependencies)
        {
            var dependencyByNameAndVersion = new Dictionary<string, ResolvedDependencyV1>();

            foreach (var currentDependency in resolvedDependencies)
            {
                var key = $"{currentDependency.Id.Name}:{currentDependency.Id.Version}";

                if (dependencyByNameAndVersion.TryGetValue(key, out var existing))
                {
                    foreach (var newFramework in currentDependency.TargetFrameworks)
                    {
                        existing.TargetFrameworks.Add(newFramework);
                    }
                }
                else
                {
                    dependencyByNameAndVersion[key] = currentDependency;
                }
            }

            return dependencyByNameAndVersion.Values.ToList();
        }

        /// <summary>
        /// Same merge as the V1 variant, applied to ResolvedDependencyV2. The surviving entry keeps
        /// its first occurrence's node id.
        /// </summary>
        private static IEnumerable<ResolvedDependencyV2> ResolveDependenciesWithMultipleTargetFrameworksV2(
            IEnumerable<ResolvedDependencyV2> resolvedDependencies)
        {
            var dependencyByNameAndVersion = new Dictionary<string, ResolvedDependencyV2>();

            foreach (var currentDependency in resolvedDependencies)
            {
                var key = $"{currentDependency.Id.Name}:{currentDependency.Id.Version}";

                if (dependencyByNameAndVersion.TryGetValue(key, out var existing))
                {
                    foreach (var newFramework in currentDependency.TargetFrameworks)
                    {
                        existing.TargetFrameworks.Add(newFramework);
                    }
                }
                else
                {
                    dependencyByNameAndVersion[key] = currentDependency;
                }
            }

            return dependencyByNameAndVersion.Values.ToList();
        }
    }
}
