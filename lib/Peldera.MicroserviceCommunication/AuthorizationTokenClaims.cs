namespace Peldera.MicroserviceCommunication;

/// <summary>
/// Names of the bearer token's claims that the request context is read from.
/// </summary>
public static class AuthorizationTokenClaims
{
    public const string TenantId = "tenant_id";
    public const string UserId = "sub";
    public const string Permissions = "permissions";
    public const string Teams = "groups";
    public const string Username = "preferred_username";
    public const string AstLicense = "ast-license";
    public const string Issuer = "iss";
}
