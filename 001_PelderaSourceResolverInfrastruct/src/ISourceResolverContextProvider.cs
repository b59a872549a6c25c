using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver.Infrastructure
{
    /// <summary>
    /// Builds the user and project context for one scan from its arguments.
    /// </summary>
    public interface ISourceResolverContextProvider
    {
        IUserContext GetUserContext(IScanArguments scanArguments);

        /// <summary>
        /// The temporary files path is the folder the scan keeps its temporary files in.
        /// </summary>
        Task<IProjectContext> CreateProjectContext(string projectRootPath, string temporaryFilesPath, ScanArguments scanArguments,
            IPrivateDependencyInfo privateDependencyInfo);
    }
}
