namespace Peldera.MicroserviceCommunication;

/// <summary>
/// The rest of the caller's identity that an HTTP request carries.
/// </summary>
public interface IHttpCurrentAuthenticationProvider : ICurrentAuthenticationProvider
{
    IReadOnlyCollection<string> GetPermissions();
    IReadOnlyCollection<string> GetUserTeams();
    string GetToken();
    string GetIssuer();
    IReadOnlyCollection<string> GetAllowedEnginesFromAstLicense();
}
