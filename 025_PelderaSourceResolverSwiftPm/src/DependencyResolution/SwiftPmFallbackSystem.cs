/*
 * Builds a dependency resolution result from the Package.resolved file next to a manifest, rather
 * than from command output. GetResolutionResults runs the work inside a logger span.
 * BuildDependencyResolutionResult locates the lock file, checks it exists and reads it.
 * PopulateDependencyResolutionService then fills the shared dependency resolution service through
 * the report parser. Any exception on that path is logged and turned into a Failed result by
 * GetFailedResult. The result is ended in the new or old tree form, as the project's scan
 * arguments choose.
 */
using System;
using System.IO;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.SwiftPm.Parser;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution
{
    public sealed class SwiftPmFallbackSystem : ISwiftPmFallbackSystem
    {
        /// <summary>
        /// Stateful collector shared by every path in this class; each path calls
        /// ResetDependencyResolution on it before setting any fields.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly ISwiftPmReportParser _reportParser;
        private readonly IProjectContext _projectContext;
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;

        public SwiftPmFallbackSystem (IDependencyResolutionService dependencyResolutionService, IProjectContextProvider projectContextProvider, ISwiftPmReportParser reportParser, IExtendedLogger logger, IFileSystem fileSystem)
        {
            // The project context is read once here, so ProjectPath and ScanArguments come from
            // this object on every later call.
            _projectContext = projectContextProvider.GetProjectContext();
            _dependencyResolutionService = dependencyResolutionService;
            _reportParser = reportParser;
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public DependencyResolutionResult GetResolutionResults(IScanMetadataCollectionScope scope, string relativeFilePath)
        {
            return _logger.CaptureSpan("SwiftPmFallbackSystem", () => BuildDependencyResolutionResult(scope, relativeFilePath), "CustomSpan");
        }

        private DependencyResolutionResult BuildDependencyResolutionResult(IScanMetadataCollectionScope scope, string relativeFilePath)
        {
            // Child scope for this fallback; the empty-content diagnostic is recorded here.
            var fallbackScope = scope.StartNewScope("SwiftPmFallbackSystem");
            try 
            {
                // For "ios/App/Package.swift" this gives ProjectPath/ios/App/Package.resolved; for
                // a bare "Package.swift" the directory is empty, giving
                // ProjectPath/Package.resolved. The ?? covers a null directory name.
                var path = Path.Combine(_projectContext.ProjectPath, Path.GetDirectoryName(relativeFilePath) ?? "", Constants.ResolvedManifestFileName);
                // The existence check comes before the read; a missing file throws and lands in
                // the catch below.
                CheckLockFile(path);
                var lockFileContent = _fileSystem.ReadFile(path);
                PopulateDependencyResolutionService(fallbackScope, relativeFilePath, lockFileContent);
                // ShouldUseNewTreeStructure picks between the new and old tree end calls.
                return _projectContext.ScanArguments.ShouldUseNewTreeStructure ? _dependencyResolutionService.EndDependencyResolution() : _dependencyResolutionService.EndDependencyResolutionOldTree();
            }
            catch (Exception e)
            {
                // Every exception reaching here, including the missing-file and empty-content
                // ones, becomes a Failed result carrying only the exception message.
                _logger.Error(e.Message, e);
                return GetFailedResult(relativeFilePath, e.Message);
            }

        }
        
        private void PopulateDependencyResolutionService(IScanMetadataCollectionScope fallbackScope, string relativeFilePath, string lockFileContent)
        {
            // Reset first, then preset the status to Failed, so any exit before a successful parse
            // leaves Failed.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);

            // Empty content records a diagnostic and throws; the caller's catch then builds a
            // Failed result through GetFailedResult, which resets the service again.
            if (lockFileContent.IsNullOrEmpty())
            {
                fallbackScope.AddDiagnosticStringValue("processOutput_Failure", "Dependency installation failure");
                throw new InstallDependenciesFailureException("Package.resolve is empty", ResolvingModuleType.SwiftPm);
            }

            try 
            {
                _reportParser.ResolveReportLockFile(lockFileContent, _dependencyResolutionService);
                // SucceededWithFallback is set only when the parser returns without throwing.
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.SucceededWithFallback);
            }
            catch (Exception e)
            {
                // A parse error is handled here, not rethrown, so the caller still ends resolution
                // normally: status Failed and no message set.
                _logger.Error(e.Message, e);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            }
        }

        /// <summary>
        /// Reset-then-set sequence with status Failed and the error message; the tree form comes
        /// from the project context's scan arguments.
        /// </summary>
        private DependencyResolutionResult GetFailedResult(string manifestFileRelativePath, string errorMessage)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetMessage(errorMessage);
            _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            return _projectContext.ScanArguments.ShouldUseNewTreeStructure ? _dependencyResolutionService.EndDependencyResolution() : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        private void CheckLockFile(string lockFilePath)
        {
            // A missing lock file throws PrerequisiteException with ManifestNotFound;
            // BuildDependencyResolutionResult catches it and reports Failed.
            if (!_fileSystem.FileExists(lockFilePath))
                throw new PrerequisiteException("The necessary lock file does not exist", ResolvingModuleType.SwiftPm, DependencyResolverStatus.ManifestNotFound);
        }
    }
}
