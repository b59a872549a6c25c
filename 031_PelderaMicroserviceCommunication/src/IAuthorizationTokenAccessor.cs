using System.IdentityModel.Tokens.Jwt;

namespace Peldera.MicroserviceCommunication.Mvc;

/// <summary>
/// Gives a class of access to the token received from the request.
/// </summary>
public interface IAuthorizationTokenAccessor
{
    /// <summary>
    /// Gets the value of a claim from the token. This method basically serves as an alternative for the
    /// Context.User.Claims, that doesn't work when assigning securitySchemes to a controller.
    /// </summary>
    /// <param name="claimName">The name of the claim to search for.</param>
    /// <returns>The value of the claim asked for</returns>
    /// <returns>Null if there was no token or the requested claim wasn't found</returns>
    string? GetClaimValue(string claimName);

    /// <summary>
    /// Returns true if the request contained a token.
    /// </summary>
    /// <returns>True when the request had a token</returns>
    bool HasToken();

    /// <summary>
    /// Returns the token contained on a request.
    /// </summary>
    /// <returns>The token received on the request or null if it wasn't</returns>
    JwtSecurityToken? GetToken();
}
