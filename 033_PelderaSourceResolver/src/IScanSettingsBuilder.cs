/*
 * Prepares scan state from scan arguments, sets up user and project contexts, and clears them.
 * InitializeContexts asynchronously returns the user and project contexts that SetupScanContexts
 * takes.
 */
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver;

public interface IScanSettingsBuilder
{
    void SetupScan(IScanArguments scanArguments);

    void SetupScanContexts(IProjectContext projectContext,
        IUserContext userContext);

    void CleanScanContexts();
    
    /// <summary>
    /// This method takes the concrete ScanArguments, whereas SetupScan takes the IScanArguments
    /// interface.
    /// </summary>
    Task<(IUserContext userContext, IProjectContext projectContext)> InitializeContexts(ScanArguments scanArguments,
        IPrivateDependencyInfo privateDependencyInfo, string projectPath);
}
