/*
 * No-op IPermissionsManager: both methods return an already completed task without touching the
 * path or user context. Callers can await it wherever permission changes are not applied.
 */
namespace Peldera.SourceResolver.Infrastructure.PermissionsManagement
{
    using System.Threading.Tasks;
    using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

    public sealed class EmptyPermissionsManager : IPermissionsManager
    {
        /// <inheritdoc />
        public Task AssignExclusivePermissions(string path, IUserContext userContext) => Task.CompletedTask;

        /// <inheritdoc />
        public Task MakeFileExecutable(string path, IUserContext userContext) => Task.CompletedTask;
    }
}
