namespace Peldera.MicroserviceCommunication;

/// <summary>
/// Who is calling: read from the bearer token when there is one, else from the Cx headers.
/// </summary>
public interface ICurrentAuthenticationProvider
{
    string GetAuthenticationType();
    string GetTenantId();
    string GetUserId();
}
