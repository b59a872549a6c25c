/*
 * Prepares per-scan state before a scan runs. SetupScan applies the tenant's feature flags to the
 * scan arguments and stores the arguments. InitializeContexts builds the user and project
 * contexts, picking the temporary-files folder by deployment mode. SetupScanContexts publishes
 * both contexts to their providers, and CleanScanContexts clears them again.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.TempFolderManagement;

namespace Peldera.SourceResolver
{
    using System;

    public sealed class ScanSettingsBuilder : IScanSettingsBuilder
    {
        private readonly ISourceResolverContextProvider _sourceResolverContextProvider;
        private readonly IProjectContextProvider _projectContextProvider;
        private readonly IScanArgumentsProvider _scanArgumentsProvider;
        private readonly IFeatureFlagsProvider _featureFlagsProvider;
        private readonly ISourceResolverConfiguration _configuration;
        private readonly IUserContextProvider _userContextProvider;
        private readonly ITempFolderCreator _tempFolderCreator;
        private readonly IFileSystem _fileSystem;

        public ScanSettingsBuilder(
            ISourceResolverContextProvider sourceResolverContextProvider,
            IProjectContextProvider projectContextProvider,
            IScanArgumentsProvider scanArgumentsProvider,
            IFeatureFlagsProvider featureFlagsProvider,
            ISourceResolverConfiguration configuration,
            IUserContextProvider userContextProvider,
            ITempFolderCreator tempFolderCreator,
            IFileSystem fileSystem)
        {
            _sourceResolverContextProvider = sourceResolverContextProvider;
            _projectContextProvider = projectContextProvider;
            _scanArgumentsProvider = scanArgumentsProvider;
            _featureFlagsProvider = featureFlagsProvider;
            _userContextProvider = userContextProvider;
            _tempFolderCreator = tempFolderCreator;
            _configuration = configuration;
            _fileSystem = fileSystem;
        }

        public void SetupScan(IScanArguments scanArguments)
        {
            // Flags are loaded for the tenant first, so the read on the next line returns that
            // tenant's values.
            _featureFlagsProvider.SetFeatureFlags(scanArguments.TenantId);
            var featureFlags = _featureFlagsProvider.GetFeatureFlags();

            // Quick analysis can only be switched on here: it stays on if either the arguments or
            // the feature flag request it, and it is never turned off.
            scanArguments.UseQuickAnalysis = scanArguments.UseQuickAnalysis || featureFlags.UseQuickAnalysis;

            _scanArgumentsProvider.SetScanArguments(scanArguments);
        }

        public void SetupScanContexts(IProjectContext projectContext, IUserContext userContext)
        {
            _projectContextProvider.SetProjectContext(projectContext);
            _userContextProvider.SetUserContext(userContext);
        }

        public void CleanScanContexts()
        {
            // Clears the contexts in reverse of the order SetupScanContexts sets them.
            _userContextProvider.ResetUserContext();
            _projectContextProvider.ResetProjectContext();
        }

        public async Task<(IUserContext userContext, IProjectContext projectContext)> InitializeContexts(
            ScanArguments scanArguments,
            IPrivateDependencyInfo privateDependencyInfo,
            string projectPath)
        {
            var userContext = GetUserContext(scanArguments);

            // Cloud runs use the system temp path, while other runs get a dedicated folder created
            // for this scan.
            var projectContext = _configuration.IsCloud
                ? await GetCloudProjectContext(scanArguments, privateDependencyInfo, projectPath)
                : await GetScaResolverProjectContext(scanArguments, privateDependencyInfo, projectPath);

            return (userContext, projectContext);
        }

        private IUserContext GetUserContext(IScanArguments scanArguments)
        {
            return _sourceResolverContextProvider.GetUserContext(scanArguments);
        }

        private async Task<IProjectContext> GetProjectContext(string projectPath,
            string temporaryFilesPath,
            ScanArguments scanArguments,
            IPrivateDependencyInfo privateDependencyInfo)
        {
            return await _sourceResolverContextProvider
                .CreateProjectContext(projectPath, temporaryFilesPath, scanArguments, privateDependencyInfo);
        }

        private async Task<IProjectContext> GetCloudProjectContext(ScanArguments scanArguments,
            IPrivateDependencyInfo privateDependencyInfo, string projectPath)
        {
            // No per-scan folder is created here; the project context simply points at the shared
            // system temp directory.
            var temporaryFilesPath = _fileSystem.Path.GetTempPath();
            return await GetProjectContext(projectPath, temporaryFilesPath, scanArguments, privateDependencyInfo);
        }

        private async Task<IProjectContext> GetScaResolverProjectContext(ScanArguments scanArguments,
            IPrivateDependencyInfo privateDependencyInfo, string projectPath)
        {
            // The folder is created from the scan arguments and the project path before the
            // context exists, because the context needs its path.
            var disposableFolder = _tempFolderCreator.CreateFolderForTemporaryFiles(scanArguments, projectPath);
            var projectContext =
                await GetProjectContext(projectPath, disposableFolder.Path, scanArguments, privateDependencyInfo);

            // Stores the folder under "DELETE_TEMPORARY_FOLDER"; both the add and the update
            // factory return the same folder, so any earlier value under that key is replaced.
            projectContext.AddOrUpdateContextValue("DELETE_TEMPORARY_FOLDER", () => disposableFolder,
                _ => disposableFolder);

            return projectContext;
        }
    }
}
