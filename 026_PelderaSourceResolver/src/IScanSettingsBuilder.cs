using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Methods to setup information needed to perform a scan.
    /// Separated from the SourceResolver class to allow other source resolver dependent packages
    /// to do other actions between the initialization and scanning step.
    /// </summary>
    public interface IScanSettingsBuilder
    {
        /// <summary>
        /// Setup scan arguments for later retrieval using dependency injection.
        /// </summary>
        /// <param name="scanArguments">Scan arguments ot setup</param>
        void SetupScanArguments(IScanArguments scanArguments);

        /// <summary>
        /// Setup project and user contexts.
        /// </summary>
        /// <param name="projectContext">Project context to setup.</param>
        /// <param name="userContext">User context.</param>
        void SetupScanContexts(IProjectContext projectContext, IUserContext userContext);

        /// <summary>
        /// Clean all scan-relevant contexts.
        /// </summary>
        void CleanScanContexts();

        /// <summary>
        /// Generate / load the user and project contexts.
        /// </summary>
        /// <param name="scanArguments">Scan arguments to load scan configuration from.</param>
        /// <param name="projectPath">Path of the project folder.</param>
        /// <returns>Project and user contexts.</returns>
        Task<(IUserContext, IProjectContext)>
            InitializeContexts(ScanArguments scanArguments, string projectPath);
    }
}
