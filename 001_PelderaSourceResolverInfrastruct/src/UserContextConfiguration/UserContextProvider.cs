/*
 * Holds the user context per asynchronous flow in an AsyncLocal. A value set inside an awaited
 * async call does not reach the caller, and ResetUserContext sets the current flow back to null.
 */
using System.Threading;

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration
{
    public sealed class UserContextProvider : IUserContextProvider
    {
        private readonly AsyncLocal<IUserContext> _userContext;

        public UserContextProvider()
        {
            _userContext = new AsyncLocal<IUserContext>();
        }

        public void SetUserContext(IUserContext userContext)
        {
            _userContext.Value = userContext;
        }

        public IUserContext GetUserContext()
        {
            return _userContext.Value;
        }

        public void ResetUserContext()
        {
            _userContext.Value = null;
        }
    }
}
