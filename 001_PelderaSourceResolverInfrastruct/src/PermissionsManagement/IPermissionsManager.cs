/*
 * Contract for setting a path's permissions for a given user context: exclusive access, or making
 * a file executable.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver.Infrastructure.PermissionsManagement
{
    public interface IPermissionsManager
    {
        Task AssignExclusivePermissions(string path, IUserContext userContext);

        Task MakeFileExecutable(string path, IUserContext userContext);
    }
}
