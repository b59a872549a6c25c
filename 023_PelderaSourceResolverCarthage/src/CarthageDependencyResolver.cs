/*
 * Resolves one Carthage manifest into a dependency tree held by the injected resolution service.
 * Both public entry points check the options and path, then run the same steps inside a logger
 * span: work out the three manifest paths, reset and fill the service through the hierarchy
 * builder, then ask the service for either the old-tree or the new-tree result. The service is
 * state shared by these steps, so reset, population and the final End call must happen in that
 * order within one call. Failures while reading or building become an Unexpected status instead of
 * propagating.
 */
using System;
using System.Threading.Tasks;

using System.IO;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

using Peldera.Infra;
using Peldera.SourceResolver.Carthage.Services;

namespace Peldera.SourceResolver.Carthage
{
    public sealed class CarthageDependencyResolver: IDependencyResolver
    {
        private readonly IExtendedLogger _logger;
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly ICarthageHierarchyBuilder _carthageHierarchyBuilder;

        public CarthageDependencyResolver(
            IExtendedLogger logger,
            IDependencyResolutionService dependencyResolutionService,
            ICarthageHierarchyBuilder carthageHierarchyBuilder)
        {
            _logger = logger;
            _dependencyResolutionService = dependencyResolutionService;
            _carthageHierarchyBuilder = carthageHierarchyBuilder;
        }

        /// <summary>
        /// The checks run before the span is opened and before any file is touched. The resolution
        /// itself runs synchronously inside the lambda, and its result is wrapped with ToTask.
        /// </summary>
        public Task<DependencyResolutionResult> ResolveDependencies(string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions,
            IScanMetadataCollectionScope scope)
        {
            CheckIfValid(resolveOptions, relativeFilePath);

            return _logger.CaptureSpanAsync(
                "ResolveDependencies",
                () => ResolveOldTree(baseDirectory, relativeFilePath, resolveOptions).ToTask(),
                "CustomSpan");
        }

        /// <summary>
        /// Same flow as ResolveDependencies with the parameters reordered; only the final End call
        /// differs.
        /// </summary>
        public Task<DependencyResolutionResult> ResolveDependenciesNewTree(
            IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string baseDirectory,
            string relativeFilePath)
        {
            CheckIfValid(resolveOptions, relativeFilePath);

            return _logger.CaptureSpanAsync(
                "ResolveDependenciesNewTree",
                () => ResolveNewTree(baseDirectory, relativeFilePath, resolveOptions).ToTask(),
                "CustomSpan");
        }

        /// <summary>
        /// Everything before the End call is shared with ResolveNewTree; only the form of the
        /// result asked from the service differs.
        /// </summary>
        private DependencyResolutionResult ResolveOldTree(string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions)
        {
            var (manifestFile, privateManifestFile, resolvedManifestFile) =
                GetCarthageManifests(resolveOptions, baseDirectory, relativeFilePath);

            PopulateDependencyResolutionServiceTree(baseDirectory, relativeFilePath,
                (manifestFile, privateManifestFile, resolvedManifestFile));

            return _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        private DependencyResolutionResult ResolveNewTree(string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions)
        {
            var (manifestFile, privateManifestFile, resolvedManifestFile) =
                GetCarthageManifests(resolveOptions, baseDirectory, relativeFilePath);

            PopulateDependencyResolutionServiceTree(baseDirectory, relativeFilePath,
                (manifestFile, privateManifestFile, resolvedManifestFile));

            return _dependencyResolutionService.EndDependencyResolution();
        }

        /// <summary>
        /// All three must hold. The options must be the Carthage subtype because
        /// GetCarthageManifests reads the private and resolved paths from it.
        /// </summary>
        private static void CheckIfValid(ResolveOptions resolveOptions, string relativeFilePath)
        {
            Ensure.That("resolveOptions is not CarthageResolveOptions",
                resolveOptions is CarthageResolveOptions);
            Ensure.That($"{resolveOptions.DependencyType} is not CARTHAGE",
                resolveOptions.DependencyType == DependencyType.CARTHAGE);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
        }

        /// <summary>
        /// A null, blank or non-existent path counts as an absent optional manifest and yields an
        /// empty string, which the builder reads as missing. Otherwise the file is read
        /// asynchronously, so the three reads can overlap.
        /// </summary>
        private static Task<string> GetContentFromOptionalManifestFile(string? optionalPath)
        {
            if (string.IsNullOrWhiteSpace(optionalPath)) return string.Empty.ToTask();
            if (!System.IO.File.Exists(optionalPath)) return string.Empty.ToTask();
            var streamReader = new StreamReader(optionalPath);
            return streamReader.ReadToEndAsync();
        }

        private void PopulateDependencyResolutionServiceTree(string baseDirectory, string relativeFilePath, (string manifestFile, string privateManifestFile, string resolvedManifestFile) manifests)
        {
            // Reset comes first so anything left from an earlier resolution is cleared before this
            // one's module type and manifest file are set.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Default);
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            // Example: base "/repo" with "app/Cartfile" gives "/repo/app". A bare "Cartfile" has
            // an empty directory name, giving "/repo". The builder looks for Carthage/Checkouts
            // beneath this path.
            var projectPath = Path.Combine(baseDirectory, Path.GetDirectoryName(relativeFilePath) ?? string.Empty);

            var (cartfilePath, cartfilePrivatePath, cartfileResolvedPath) = manifests;

            try
            {
                var cartfileContent = GetContentFromOptionalManifestFile(cartfilePath);
                var cartfilePrivateContent = GetContentFromOptionalManifestFile(cartfilePrivatePath);
                var cartfileResolvedContent = GetContentFromOptionalManifestFile(cartfileResolvedPath);
                // All three reads are started before waiting, so they overlap. If any read fails,
                // WaitAll throws into the catch below, so Result is only read once every task has
                // finished.
                Task.WaitAll(cartfileContent, cartfilePrivateContent, cartfileResolvedContent);

                var projectFilesContent = new CarthageProjectFilesContent(projectPath,
                    cartfileContent.Result,
                    cartfilePrivateContent.Result,
                    cartfileResolvedContent.Result);

                _carthageHierarchyBuilder.HierarchyBuilder(_dependencyResolutionService, projectFilesContent);

                // Success is set after building unless the builder recorded Incomplete for a
                // package it could not follow.
                if (_dependencyResolutionService.GetDependencyResolverStatus() != DependencyResolverStatus.Incomplete)
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
            }
            catch (Exception ex)
            {
                // A failed read or build ends here: the message is logged, and the service gets an
                // Unexpected status plus a message naming this resolver.
                _logger.Error(ex.Message, ex);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Unexpected);
                _dependencyResolutionService.SetMessage(
                    $"CarthageDependencyResolver failed - {ex.Message}");
            }
        }

        private static (string manifestFile, string privateManifestFile, string resolvedManifestFile)
            GetCarthageManifests(ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            var carthageResolveOptions = resolveOptions as CarthageResolveOptions;
            // The main path is rebuilt from the base directory and relative path, not taken from
            // the options. The other two may be null or empty when those files were not found.
            var manifestFile = Path.Combine(baseDirectory, relativeFilePath);
            var privateManifestFile = carthageResolveOptions?.PrivateManifestFile;
            var resolvedManifestFile = carthageResolveOptions?.ResolvedManifestFile;
            return (manifestFile, privateManifestFile, resolvedManifestFile);
        }
    }
}
