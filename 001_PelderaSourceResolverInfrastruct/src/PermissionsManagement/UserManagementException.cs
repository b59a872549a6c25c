/*
 * Exception that carries only a message, with no inner exception.
 */
namespace Peldera.SourceResolver.Infrastructure.PermissionsManagement
{
    using System;

    public sealed class UserManagementException : Exception
    {
        public UserManagementException(string message) : base(message)
        {
        }
    }
}
