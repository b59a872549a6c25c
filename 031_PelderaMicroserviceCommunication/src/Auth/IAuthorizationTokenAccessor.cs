using Peldera.MicroserviceCommunication.Mvc.Tokens;

namespace Peldera.MicroserviceCommunication.Mvc.Auth;

/// <summary>
/// Represents the interface responsible for accessing the token from the current request's Authorization header.
/// </summary>
public interface IAuthorizationTokenAccessor
{
    /// <summary>
    /// Accesses a specific claim within the token from the current request's Authorization header
    /// </summary>
    /// <param name="claimName"></param>
    /// <returns></returns>
    string GetClaimValue(string claimName);

    /// <summary>
    /// Whether the current request has a valid token
    /// </summary>
    /// <returns></returns>
    bool HasToken();

    /// <summary>
    /// Gets the token string from the current request's Authorization header
    /// </summary>
    /// <returns></returns>
    Token GetToken();
}
