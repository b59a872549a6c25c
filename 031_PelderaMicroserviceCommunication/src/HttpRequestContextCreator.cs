/*
 * Builds one RequestContext snapshot for the current request. Identity fields come from
 * IHttpCurrentAuthenticationProvider, so token claims win over headers. Correlation and routing
 * fields are copied straight from Cx-* request headers.
 */
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc;

public class HttpRequestContextCreator : IHttpRequestContextCreator
{

    private readonly IHttpCurrentAuthenticationProvider _currentAuthenticationProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public HttpRequestContextCreator(IHttpCurrentAuthenticationProvider currentAuthenticationProvider, IHttpContextAccessor httpContextAccessor)
    {
        _currentAuthenticationProvider = currentAuthenticationProvider;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Called once per request by RequestContextMiddleware. Username here comes only from the
    /// Cx-Username header, not through GetUsername, so a token's username claim is not used.
    /// RequestId stays null when its header is absent.
    /// </summary>
    public RequestContext Create()
    {
        // AuthorizationHeader is kept unchanged so RequestContextHeadersCreator can pass it on in
        // outgoing calls.
        return new RequestContext
        {
            AuthenticationType = _currentAuthenticationProvider.GetAuthenticationType(),
            TenantId = _currentAuthenticationProvider.GetTenantId(),
            UserId = _currentAuthenticationProvider.GetUserId(),
            Permissions = _currentAuthenticationProvider.GetPermissions(),
            Teams = _currentAuthenticationProvider.GetUserTeams(),
            Platform = _httpContextAccessor.GetRequestHeaderValue("Cx-Platform"),
            AccountType = _httpContextAccessor.GetRequestHeaderValue("Cx-Account-Type"),
            RequestId = _httpContextAccessor.GetRequestHeaderValue("Cx-Request-Id"),
            RequestOrigin = _httpContextAccessor.GetRequestHeaderValue("cxorigin"),
            CallerName = _httpContextAccessor.GetRequestHeaderValue("Cx-Caller-Name"),
            LicenseExpirationDate = _httpContextAccessor.GetRequestHeaderValue("Cx-License-Expiration-Date"),
            Username = _httpContextAccessor.GetRequestHeaderValue("Cx-Username"),
            AstDomain = _httpContextAccessor.GetRequestHeaderValue("Cx-AstDomain"),
            AuthorizationHeader = _httpContextAccessor.GetRequestAuthenticationHeaderValue("Authorization"),
            Token = _currentAuthenticationProvider.GetToken(),
            AllowedEngines = _currentAuthenticationProvider.GetAllowedEnginesFromAstLicense(),
        };
    }
}
