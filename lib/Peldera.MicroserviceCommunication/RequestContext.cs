namespace Peldera.MicroserviceCommunication;

/// <summary>
/// Who made the current request and on whose behalf: read from the incoming headers or token, and
/// handed on with outgoing calls and queued messages.
/// </summary>
public record RequestContext
{
    public string RequestId { get; set; }
    public string RequestOrigin { get; set; }
    public string CallerName { get; set; }
    public string AuthenticationType { get; set; }
    public string AuthorizationHeader { get; set; }
    public string Token { get; set; }
    public string TenantId { get; set; }
    public string UserId { get; set; }
    public string Username { get; set; }
    public string AccountType { get; set; }
    public string Platform { get; set; }
    public string AstDomain { get; set; }
    public string LicenseExpirationDate { get; set; }
    public string Issuer { get; set; }
    public IReadOnlyCollection<string> Permissions { get; set; }
    public IReadOnlyCollection<string> Teams { get; set; }
    public IReadOnlyCollection<string> AllowedEngines { get; set; }
}
