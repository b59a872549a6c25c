/*
 * Resolves the dependencies declared in one ivy.xml by running Ivy through Ant and reading the XML
 * reports it writes. Both public entry points follow the same order: reset the shared resolution
 * service, drop build.xml paths, validate the options, confirm Ivy is available, then run the work
 * inside a logger span. The work snapshots the build file, has IvyFileUtils add a report target
 * and create the report folder, runs the Ivy command, parses the reports into the service, and
 * restores the build file in a finally block. The entry points differ only in which End method of
 * the service builds the result.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Ivy.CommandExecutor;
using Peldera.SourceResolver.Ivy.Parser;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Ivy
{
    public sealed class IvyDependencyResolver : IDependencyResolver
    {
        /// <summary>
        /// Holds the state of the file being resolved: StartDependencyResolution resets it, the
        /// parser and the status setters fill it, and an End method turns it into the returned
        /// result.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IIvyReportFileParser _ivyReportFileParser;
        private readonly IExtendedLogger _logger;
        private readonly IIvyCommandExecutor _ivyCommandExecutor;
        private readonly IIvyFileUtils _ivyFileUtils;
        /// <summary>
        /// Matches the folder name in the todir of the ivy:report task that IvyFileUtils inserts.
        /// </summary>
        private const string IvyReportFilesDir = "ivyReports";

        public IvyDependencyResolver(IDependencyResolutionService dependencyResolutionService,
            IIvyReportFileParser ivyReportFileParser,
            IExtendedLogger logger,
            IIvyCommandExecutor ivyCommandExecutor,
            IIvyFileUtils ivyFileUtils)
        {
            _dependencyResolutionService = dependencyResolutionService;
            _ivyReportFileParser = ivyReportFileParser;
            _logger = logger;
            _ivyCommandExecutor = ivyCommandExecutor;
            _ivyFileUtils = ivyFileUtils;
        }

        public async Task<DependencyResolutionResult> ResolveDependencies(string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions,
            IScanMetadataCollectionScope scope)
        {
            // The reset comes first so that status, message and tree from a previous file do not
            // leak into this result.
            StartDependencyResolution(relativeFilePath);

            // build.xml paths match the scan patterns but act as helper files for an ivy.xml. Here
            // they end at once with ManifestFileFilteredOut, and Ivy is never run.
            if (ShouldIgnoreFile(relativeFilePath))
            {
                _dependencyResolutionService.SetDependencyResolverStatus(
                    DependencyResolverStatus.ManifestFileFilteredOut);
                return _dependencyResolutionService.EndDependencyResolution();
            }

            // These checks run before the later try block, so a PrerequisiteException from
            // CheckIfAvailable reaches the caller instead of being recorded as a status.
            CheckIfValid(resolveOptions, relativeFilePath);
            await CheckIfAvailable();

            return await _logger.CaptureSpanAsync(nameof(ResolveDependencies),
                () =>
                {
                    return ResolveOldTree(baseDirectory, relativeFilePath, resolveOptions);
                });
        }

        public async Task<DependencyResolutionResult> ResolveDependenciesNewTree(
            IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string baseDirectory,
            string relativeFilePath)
        {
            StartDependencyResolution(relativeFilePath);

            if (ShouldIgnoreFile(relativeFilePath))
            {
                _dependencyResolutionService.SetDependencyResolverStatus(
                    DependencyResolverStatus.ManifestFileFilteredOut);
                return _dependencyResolutionService.EndDependencyResolution();
            }

            CheckIfValid(resolveOptions, relativeFilePath);
            await CheckIfAvailable();

            // The span keeps the name ResolveDependencies, so both entry points report under one
            // span name. This path's result comes from EndDependencyResolution instead of the
            // old-tree variant.
            return await _logger.CaptureSpanAsync(nameof(ResolveDependencies),
                () =>
                {
                    return ResolveNewTree(baseDirectory, relativeFilePath, resolveOptions);
                });
        }

        private void StartDependencyResolution(string relativeFilePath)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Ivy);
        }

        /// <summary>
        /// Only the file name is compared, through EqualsIgnoreCase, so mod/build.xml and build.xml
        /// are both filtered whatever their folder.
        /// </summary>
        private static bool ShouldIgnoreFile(string fullFilePath)
        {
            return Path.GetFileName(fullFilePath).EqualsIgnoreCase("build.xml");
        }

        /// <summary>
        /// Requires IvyResolveOptions with DependencyType Ivy and a non-blank path. The private
        /// ResolveDependencies casts the options relying on the first check.
        /// </summary>
        private static void CheckIfValid(ResolveOptions resolveOptions, string relativeFilePath)
        {
            Ensure.That("resolveOptions is not IvyResolveOptions", resolveOptions is IvyResolveOptions);
            Ensure.That($"{resolveOptions.DependencyType} is not IVY", resolveOptions.DependencyType == DependencyType.Ivy);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
        }

        private async Task CheckIfAvailable()
        {
            // This runs before any file is changed, so when Ivy is missing the build file stays
            // untouched and the status is IvyNotInstalled.
            if (!await _ivyCommandExecutor.IsIvyAvailable())
            {
                throw new PrerequisiteException("Ivy is not available",
                    ResolvingModuleType.Ivy,
                    DependencyResolverStatus.IvyNotInstalled);
            }
        }

        private Task<DependencyResolutionResult> ResolveOldTree(string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions)
        {
            // Failures while generating or parsing reports are recorded in the service rather than
            // thrown, so the End call below still produces a result for them.
            ResolveDependencies(baseDirectory, relativeFilePath, resolveOptions);

            return _dependencyResolutionService.EndDependencyResolutionOldTree().ToTask();
        }

        private Task<DependencyResolutionResult> ResolveNewTree(string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions)
        {
            ResolveDependencies(baseDirectory, relativeFilePath, resolveOptions);

            return _dependencyResolutionService.EndDependencyResolution().ToTask();
        }

        private void ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions)
        {
            var ivyResolveOptions = (IvyResolveOptions)resolveOptions;

            var ivyDirInBase = $"{baseDirectory}{Path.DirectorySeparatorChar}{IvyReportFilesDir}";
            var ivyDirInModule = $"{baseDirectory}{Path.DirectorySeparatorChar}{ivyResolveOptions.ReportFilesDir}{Path.DirectorySeparatorChar}{IvyReportFilesDir}";
            // An exactly empty ReportFilesDir, as the analyzer yields for files at the base,
            // selects the base folder. For example, base /repo with ReportFilesDir mod gives
            // /repo/mod/ivyReports, and with an empty value gives /repo/ivyReports.
            var ivyReportFilesDir = string.Empty.Equals(ivyResolveOptions.ReportFilesDir) ? ivyDirInBase : ivyDirInModule;

            // The build file is read before the try so the finally block has the original text to
            // write back, even if preparing the build file fails midway.
            var buildFileOriginalContent =
                _ivyFileUtils.GetBuildFileOriginalContent(baseDirectory, ivyResolveOptions.BuildFileRelativePath);

            try
            {
                GenerateReportFiles(baseDirectory, relativeFilePath, ivyResolveOptions.BuildFileRelativePath, ivyReportFilesDir);
                ParseReportFiles(ivyReportFilesDir);
            }
            catch (Exception e)
            {
                // A failure from file preparation, the command or the parser is logged and becomes
                // ManifestFileFormatIsUnsupported with its message attached. Nothing is rethrown.
                _logger.Error(e.Message, e);

                _dependencyResolutionService.SetDependencyResolverStatus(
                    DependencyResolverStatus.ManifestFileFormatIsUnsupported);

                _dependencyResolutionService.SetMessage("IvyDependencyResolver failed - " + e.Message);
            }
            finally
            {
                // This runs on success and failure alike and writes back the text read before the
                // try, which removes the inserted report target again.
                _ivyFileUtils.RestoreBuildFile(baseDirectory,
                    ivyResolveOptions.BuildFileRelativePath,
                    buildFileOriginalContent);
            }
        }

        private void GenerateReportFiles(string baseDirectory,
            string relativeFilePath,
            string buildFileRelativePath,
            string ivyReportFilesDir)
        {
            // Order matters. The build file gets its report target first, then the report folder
            // is created, and only then is Ant run on that build file, after which the parser
            // reads what it wrote.
            _ivyFileUtils.PrepareBuildFile(baseDirectory, buildFileRelativePath, relativeFilePath);

            _ivyFileUtils.CreateIvyReportsDisposableFolder(ivyReportFilesDir);

            _ivyCommandExecutor.GenerateReportFiles(baseDirectory, buildFileRelativePath);
        }

        private void ParseReportFiles(string ivyReportFilesDir)
        {
            _ivyReportFileParser.ResolveReportFileNewTree(_dependencyResolutionService, ivyReportFilesDir);

            // Success is set only after the parser returns without throwing. Otherwise the catch
            // block sets the failure status.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
        }
    }
}
