/*
 * Contract for the user identity that commands run under: user and group ids, a name, command
 * adaptation and a temp path.
 */
using Peldera.SourceResolver.Infrastructure.CommandLine;

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration
{
    public interface IUserContext : ICommandExecutionInterceptor, IUserFileSystem
    {
        ushort UserId { get; }

        ushort GroupId { get; }

        string Username { get; }

        string GetUserFilePath();
    }
}
