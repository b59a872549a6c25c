using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver.Infrastructure
{
    /// <summary>
    /// Builds the user and project context for one scan from its arguments.
    /// </summary>
    public interface ISourceResolverContextProvider
    {
        IUserContext GetUserContext(ScanArguments scanArguments);

        Task<IProjectContext> CreateProjectContext(string projectRootPath, ScanArguments scanArguments);
    }
}
