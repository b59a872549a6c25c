/*
 * Contract for storing one current user context that can be set, read and reset.
 */
namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration
{
    public interface IUserContextProvider
    {
        void SetUserContext(IUserContext userContext);

        IUserContext GetUserContext();

        void ResetUserContext();
    }
}
